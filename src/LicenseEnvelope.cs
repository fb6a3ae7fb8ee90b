/*
 * Data-only license types: the payload keeps its dates as strings, which callers such as the
 * countdown banner parse, and the envelope carries the payload string alongside an algorithm name
 * and a signature.
 */
namespace ScreenTone {
    internal sealed class LicensePayload {
        public int version { get; set; }
        public string product { get; set; }
        public string machineId { get; set; }
        public string activatedAt { get; set; }
        public string expiresAt { get; set; }
        public string leaseUntil { get; set; }
    }

    internal sealed class LicenseEnvelope {
        public string algorithm { get; set; }
        public string payload { get; set; }
        public string signature { get; set; }
    }

    internal sealed class LicenseError {
        public string message { get; set; }
    }
}
