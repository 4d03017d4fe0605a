using Autodesk.Revit.DB;

namespace SelreRel
{
    /// <summary>
    /// The categories whose elements are counted per system type and service: the piping and
    /// duct categories that carry a system type, and the fabrication ones.
    /// </summary>
    public static class Tags
    {
        public sealed class Tag
        {
            public readonly BuiltInCategory Cat;
            public Tag(BuiltInCategory cat) { Cat = cat; }
        }

        public static readonly Tag[] Cats =
        {
            new Tag(BuiltInCategory.OST_PipeCurves), new Tag(BuiltInCategory.OST_PipeFitting),
            new Tag(BuiltInCategory.OST_PipeAccessory), new Tag(BuiltInCategory.OST_FlexPipeCurves),
            new Tag(BuiltInCategory.OST_DuctCurves), new Tag(BuiltInCategory.OST_DuctFitting),
            new Tag(BuiltInCategory.OST_DuctAccessory), new Tag(BuiltInCategory.OST_FlexDuctCurves),
            new Tag(BuiltInCategory.OST_FabricationPipework), new Tag(BuiltInCategory.OST_FabricationDuctwork),
            new Tag(BuiltInCategory.OST_FabricationHangers),
        };
    }
}
