namespace syrarix.Data
{
    public enum ComfortCategory : int
    {
        /// <summary>
        /// Numeric values rise with worsening comfort, so categories can be compared or used as
        /// array indices.
        /// </summary>
        A = 0, B = 1, C = 2, D = 3, E = 4, Unsafe = 5
    }

    public enum ComfortStandard
    {
        Lawson2001, LawsonLDDC, NEN8100
    }

    public class WindComfortAssessment
    {
        public ComfortCategory[] ProbeCategories;  // per wind-rose probe
        /// <summary>
        /// Indexed by comfort class, parallel to the category enum.
        /// </summary>
        public float[] ExceedanceProbabilities;     // per comfort class
        public float[] SafetyExceedance;            // per safety class
        public WindSafetyCategory[] SafetyCategories; // per wind-rose probe
        public ComfortStandard Standard;
    }
}
