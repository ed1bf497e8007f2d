/*
 * Switches the active chapter by writing the chapter pointer from its single param into
 * AssetCache.Instance.SelectedChapter; it fires no output afterwards.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [DisplayName("Change Chapter")]
    [Guid("e62d8aa3-a1f3-430a-b8a0-75463f854259")]
    public class ModifierChangeChapter : Modifier
    {
        /// <summary>
        /// Names the single param built in the constructor and is public, so the name can be
        /// referenced from outside this class.
        /// </summary>
        public const string CHAPTER_PARAMETER_NAME = "Chapter";

        public ModifierChangeChapter(Spark spark) : base(spark, 0, new Param<ChapterPtr>(CHAPTER_PARAMETER_NAME))
        {
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            AssetCache.Instance.SelectedChapter = @params[0].GetValue<ChapterPtr>();
        }
    }
}
