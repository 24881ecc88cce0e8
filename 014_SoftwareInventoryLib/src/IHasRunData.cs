namespace SoftwareInventoryLib
{
    public interface IHasRunData
    {
        bool HasRunDataLoad();
        bool HasRunDataSync(IApplicationPayload payload);
    }
}
