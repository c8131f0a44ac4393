namespace Norbenor.Transfer
{
    /// <summary>Transfer policy: how the rate adapts to the network</summary>
    public enum Policy
    {
        FAIR,
        FIXED,
        HIGH,
        LOW
    }

    /// <summary>Maps policies to and from their words on the management port</summary>
    public static class PolicyHelper
    {
        /// <summary>Gets the management port word of a policy</summary>
        public static string getMgmtValue(Policy policy)
        {
            switch (policy)
            {
                case Policy.FIXED:
                    return "Fixed";
                case Policy.HIGH:
                    return "High";
                case Policy.LOW:
                    return "Low";
                default:
                    return "Adaptive";
            }
        }

        /// <summary>Gets the policy of a management port word</summary>
        /// <exception cref="FaspManagerException">The word names no policy</exception>
        public static Policy policyFromMgmtValue(string value)
        {
            switch (value)
            {
                case "Adaptive":
                    return Policy.FAIR;
                case "Fixed":
                    return Policy.FIXED;
                case "High":
                    return Policy.HIGH;
                case "Low":
                    return Policy.LOW;
                default:
                    throw new FaspManagerException("Unknown policy: " + value);
            }
        }
    }
}
