using AipGateway.AIP;
using AipGateway.API.Domain.Entities;

namespace AipGateway.API.Application.Utils
{
    /// <summary>
    /// Tells whether a stored row differs from what the protection service now serves: a row is
    /// changed when its name or its description differs.
    /// </summary>
    public static class CompareHelp
    {
        public static bool IsChanged(TbAipLabel label, AipLabel item)
        {
            return label.LabelName != item.Name || label.LabelDesc != item.Description;
        }

        public static bool IsChanged(TbAipPolicy policy, AipLabel item)
        {
            return policy.PolicyName != item.Name || policy.PolicyDesc != item.Description;
        }

        public static bool IsChanged(TbAipProtection protection, AipTemplate item)
        {
            return protection.ProtectionName != item.Name || protection.ProtectionDesc != item.Description;
        }
    }
}
