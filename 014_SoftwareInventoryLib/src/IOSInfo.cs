namespace SoftwareInventoryLib
{
    public interface IOSInfo
    {
    }
}
