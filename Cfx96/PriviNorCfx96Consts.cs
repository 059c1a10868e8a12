/*
 * Defines string constants that name positivity result values, each equal to the text after its
 * BRValue_ prefix.
 */
namespace Cfx96
{
    #region NameSpace


    public static class PriviNorCfx96Consts
    {
        #region Fields

        // Positivity types constants
        public const string BRValue_FluorescenceValues = "FluorescenceValues";
        /// <summary>
        /// Const values are compiled into the code that uses them, so a changed value takes effect
        /// there only after that code is rebuilt.
        /// </summary>
        public const string BRValue_Ct = "Ct";
        public const string BRValue_Threashold = "Threashold";
        public const string BRValue_Estimation = "Estimation";
        public const string BRValue_OriginalEstimation = "OriginalEstimation";

        #endregion

        #region Constructors

        #endregion

        #region Methods

        #endregion
    }

    #endregion

}
