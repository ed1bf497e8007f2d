using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    [Guid("e9a94a6a-a94a-463c-aa58-2091bac3463e")]
    public class CauseLanguageSelected : Cause
    {
        private readonly LocalizationLanguage _languageSpark;

        public CauseLanguageSelected(ISpark spark) : base(spark, "Language Selected")
        {
            // For any other kind of spark no listener is attached, so this cause never fires.
            if (spark is LocalizationLanguage localizationLanguage)
            {
                // Set the spark we are looking for causes to trigger off of
                _languageSpark = localizationLanguage;

                // Set a listener to sparks events
                localizationLanguage.OnLanguageSelected += HandleLanguageSelected;
            }
        }

        /// <summary>
        /// The language code is dropped, and every selection fires output 0 with the language spark
        /// as source.
        /// </summary>
        private void HandleLanguageSelected(string languageCode) => InvokeOutput(_languageSpark, 0);
    }
}
