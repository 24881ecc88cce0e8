/*
 * Recognizes the one supported template name, "BASIC".
 */
namespace CtEumAgent
{
    public static class MessageTemplateName
    {
        public const string BASIC = "BASIC";

        public static bool IsValid(string templateName)
        {
            bool retVal = false;
            // The comparison is exact and case-sensitive: "basic" and null both return false.
            if(templateName == BASIC)
            {
                retVal = true;
            }
            return retVal;
        }
    }
}
