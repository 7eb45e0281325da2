namespace MelleRa.RACalculation
{
    /// <summary>
    /// Area-level risk-adjustment reference data, keyed by indicator. The figures below are
    /// made-up sample values for the indicators that the shipped Data files cover, not published
    /// reference figures: replace them with the reference data of the release in use.
    /// </summary>
    public static class RADictionary
    {
        /// <summary>
        /// Reference population rate per indicator.
        /// </summary>
        public static Dictionary<string, double> ARRYA3 { get; } = new Dictionary<string, double>
        {
            { "PQ01", 0.0200 }, { "PQ02", 0.0150 }, { "PQ03", 0.0100 }, { "PQ04", 0.0080 }, { "PQ05", 0.0050 }
        };

        /// <summary>
        /// Reference population rate per indicator of the model with socioeconomic covariates.
        /// </summary>
        public static Dictionary<string, double> ARRYA3_SES { get; } = new Dictionary<string, double>
        {
            { "PQ01", 0.0210 }, { "PQ02", 0.0155 }, { "PQ03", 0.0105 }, { "PQ04", 0.0082 }, { "PQ05", 0.0052 }
        };

        /// <summary>
        /// Signal variance per indicator, for the reliability weight.
        /// </summary>
        public static Dictionary<string, double> ARRYA2 { get; } = new Dictionary<string, double>
        {
            { "PQ01", 0.00004 }, { "PQ02", 0.00003 }, { "PQ03", 0.00002 }, { "PQ04", 0.000015 }, { "PQ05", 0.00001 }
        };

        public static Dictionary<string, double> ARRYA2_SES { get; } = new Dictionary<string, double>
        {
            { "PQ01", 0.000042 }, { "PQ02", 0.000031 }, { "PQ03", 0.000021 }, { "PQ04", 0.000016 }, { "PQ05", 0.000011 }
        };

        /// <summary>
        /// Observed-to-expected calibration ratio per indicator.
        /// </summary>
        public static Dictionary<string, double> ARRYAOE { get; } = new Dictionary<string, double>
        {
            { "PQ01", 1.0 }, { "PQ02", 1.0 }, { "PQ03", 1.0 }, { "PQ04", 1.0 }, { "PQ05", 1.0 }
        };

        public static Dictionary<string, double> ARRYAOE_SES { get; } = new Dictionary<string, double>
        {
            { "PQ01", 1.0 }, { "PQ02", 1.0 }, { "PQ03", 1.0 }, { "PQ04", 1.0 }, { "PQ05", 1.0 }
        };

        /// <summary>
        /// Two-digit state FIPS code to postal code, for the made-up sample states.
        /// </summary>
        public static Dictionary<string, string> FIPSTATE { get; } = new Dictionary<string, string>
        {
            { "91", "XA" }, { "92", "XB" }
        };
    }
}
