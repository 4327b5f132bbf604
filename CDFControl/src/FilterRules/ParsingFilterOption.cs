namespace CDFControl.FilterRules
{
    /// <summary>
    /// The parsing filter's section of the configuration file.
    /// </summary>
    public class ParsingFilterOption : XmlSetting
    {
    }
}
