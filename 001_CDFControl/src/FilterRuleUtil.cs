using System;

namespace CDFControl
{
    /// <summary>
    /// Placeholder until the decoding issue (#6) lands.
    /// </summary>
    public static class FilterRuleUtil
    {
        public static string getActions(string column, string value, string relation, bool include)
        {
            throw new NotImplementedException("issue #6: parsing filters");
        }
    }
}
