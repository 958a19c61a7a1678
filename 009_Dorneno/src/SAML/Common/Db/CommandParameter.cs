namespace Dorneno.SAML.Common.Db
{
    /// <summary>
    /// A value handed to IDornenoDatabaseConnection.AddParameter: its name, its column type and
    /// its value.
    /// </summary>
    public class CommandParameter
    {
        public string ParameterName { get; set; }
        public DbDataType DataType { get; set; }
        public object Value { get; set; }
    }
}
