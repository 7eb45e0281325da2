namespace PSIGenerator.RACalculation
{
    /// <summary>
    /// Risk-adjustment reference data. The figures below are made-up sample values for the
    /// indicators that the shipped Data files cover, not published reference figures: replace
    /// them with the reference data of the release in use.
    /// </summary>
    public class RADictionary
    {
        /// <summary>
        /// GEE model coefficients per model key (variable name to coefficient), read from Data/GEE.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> GEEDict { get; } = new Dictionary<string, Dictionary<string, double>>();

        /// <summary>
        /// The composite's parts in the order its arrays use: PS03, PS06, PS08 to PS15.
        /// </summary>
        private static readonly string[] CompositeParts = { "PS03", "PS06", "PS08", "PS09", "PS10", "PS11", "PS12", "PS13", "PS14", "PS15" };

        /// <summary>
        /// Reference population rate per indicator.
        /// </summary>
        public static Dictionary<string, double> ARRYP3 { get; } = new Dictionary<string, double>
        {
            { "PS03", 0.0040 }, { "PS06", 0.0020 }, { "PS07", 0.0015 }, { "PS08", 0.0010 }, { "PS09", 0.0030 }, { "PS10", 0.0012 },
            { "PS11", 0.0080 }, { "PS12", 0.0035 }, { "PS13", 0.0045 }, { "PS14", 0.0015 }, { "PS15", 0.0010 }
        };

        /// <summary>
        /// Signal variance per indicator, for the reliability weight.
        /// </summary>
        public static Dictionary<string, double> ARRYP2 { get; } = new Dictionary<string, double>
        {
            { "PS03", 0.000004 }, { "PS06", 0.000001 }, { "PS07", 0.0000009 }, { "PS08", 0.0000005 }, { "PS09", 0.000002 }, { "PS10", 0.000001 },
            { "PS11", 0.000006 }, { "PS12", 0.000003 }, { "PS13", 0.000004 }, { "PS14", 0.000001 }, { "PS15", 0.0000008 }
        };

        /// <summary>
        /// Observed-to-expected calibration ratio per GEE model key.
        /// </summary>
        public static Dictionary<string, double> OE { get; } = new Dictionary<string, double>
        {
            { "PS03", 1.0 }, { "PS06", 1.0 }, { "PS07", 1.0 }, { "PS08", 1.0 }, { "PS09", 1.0 }, { "PS10", 1.0 },
            { "PS11", 1.0 }, { "PS12", 1.0 }, { "PS13", 1.0 }, { "PS14", 1.0 }, { "PS15", 1.0 }
        };

        /// <summary>
        /// Reference rates of the composite's parts, in composite order.
        /// </summary>
        public static double[] COMP_ARRYP3() => CompositeParts.Select(p => ARRYP3[p]).ToArray();

        /// <summary>
        /// Signal variances and covariances of the composite's parts on the ratio scale, the
        /// upper triangle stored row by row (COMP_ARRY10 gives each pair's place); the sample
        /// parts are taken as uncorrelated.
        /// </summary>
        public static double[] COMP_ARRY1()
        {
            var values = new List<double>();
            for (int i = 0; i < CompositeParts.Length; i++)
                for (int j = i; j < CompositeParts.Length; j++)
                    values.Add(i == j ? ARRYP2[CompositeParts[i]] / (ARRYP3[CompositeParts[i]] * ARRYP3[CompositeParts[i]]) : 0);
            return values.ToArray();
        }

        /// <summary>
        /// 1-based place in COMP_ARRY1 of each pair of parts (i, j), j >= i.
        /// </summary>
        public static int[,] COMP_ARRY10()
        {
            var places = new int[CompositeParts.Length, CompositeParts.Length];
            int place = 1;
            for (int i = 0; i < CompositeParts.Length; i++)
                for (int j = i; j < CompositeParts.Length; j++)
                    places[i, j] = place++;
            return places;
        }

        /// <summary>
        /// Weights of the composite's parts, W03, W06, W08 to W15, in composite order.
        /// </summary>
        public static Dictionary<string, double> SetWeights(string composite) =>
            CompositeParts.ToDictionary(p => "W" + p.Substring(2), p => 1.0 / CompositeParts.Length);
    }
}
