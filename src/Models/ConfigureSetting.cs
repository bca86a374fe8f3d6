namespace ObriDex.Models
{
    /// <summary>The local settings kept in configure.json.</summary>
    public class ConfigureSetting
    {
        /// <summary>Legacy plaintext PIN; new PINs are stored only as <see cref="PinHash"/>.</summary>
        public string PinCode { get; set; } = "";
        public string PinHash { get; set; } = "";
        public int FailedPinAttempts { get; set; }
        public long LockoutUntilTicks { get; set; }
        /// <summary>The TelviRel account code.</summary>
        public string UserCode { get; set; } = "";
        public string UserCodeProtected { get; set; } = "";
        public bool UserCodeUnprotectFailed { get; set; }
    }
}
