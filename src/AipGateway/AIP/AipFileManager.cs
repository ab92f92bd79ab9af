using AipGateway.API.Application.Configurations;
using MipSdk.StandIn;

namespace AipGateway.AIP
{
    /// <summary>
    /// Where the gateway reaches the Information Protection SDK: the tenant's sensitivity labels
    /// and protection templates, through the SDK's data in the MipData folder. Each call asks the
    /// service anew.
    /// </summary>
    public class AipFileManager
    {
        private readonly MipTenant _tenant;

        public AipFileManager(AipSettings aipSettings)
        {
            _tenant = new MipTenant(aipSettings.MipData!);
        }

        public List<AipLabel>? SensitivityLabels()
        {
            return _tenant.ListLabels()
                .Select(l => new AipLabel { Id = l.Id, Name = l.Name, Description = l.Description })
                .ToList();
        }

        /// <summary>
        /// The label policy's labels: the tenant has one label list, which both label calls serve.
        /// </summary>
        public List<AipLabel>? ListSensitivityLabels()
        {
            return SensitivityLabels();
        }

        public List<AipTemplate>? GetTemplates()
        {
            return _tenant.ListTemplates()
                .Select(t => new AipTemplate { Id = t.Id, Name = t.Name, Description = t.Description })
                .ToList();
        }
    }
}
