// Stand-in for PriviNor.PCR.Data.ExperimentalDataNS.ExperimentalDataConventions of the CFX
// Manager assemblies.
namespace PriviNor.PCR.Data.ExperimentalDataNS
{
    public class ExperimentalDataConventions
    {
        public enum PCRExperimentType { Unknown, RealTime }

        /// <summary>
        /// LIN: a straight line fitted to each curve's baseline cycles is taken off the curve.
        /// </summary>
        public enum PCRBaseLineMode { PCR_BASELINE_MODE_LIN }
    }
}
