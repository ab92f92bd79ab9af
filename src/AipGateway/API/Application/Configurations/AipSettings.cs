namespace AipGateway.API.Application.Configurations
{
    /// <summary>
    /// The gateway's settings, filled from TB_AIP_CONFIG rows through SetValue.
    /// </summary>
    public class AipSettings
    {
        public int Port { get; set; }
        public int Bindings { get; set; }
        public int ProcessId { get; set; }
        public string? SupportedFileExt { get; set; }
        public string? ProtectedFileExt { get; set; }
        public string? SourceFileDir { get; set; }
        public string? TargetFileDir { get; set; }
        public string? MipData { get; set; }

        /// <summary>
        /// Sets the setting that the key names; keys of no setting here are ignored.
        /// </summary>
        public void SetValue(string key, string value)
        {
            switch (key)
            {
                case nameof(Port): Port = int.Parse(value); break;
                case nameof(Bindings): Bindings = int.Parse(value); break;
                case nameof(SupportedFileExt): SupportedFileExt = value; break;
                case nameof(ProtectedFileExt): ProtectedFileExt = value; break;
                case nameof(SourceFileDir): SourceFileDir = value; break;
                case nameof(TargetFileDir): TargetFileDir = value; break;
                case nameof(MipData): MipData = value; break;
            }
        }
    }
}
