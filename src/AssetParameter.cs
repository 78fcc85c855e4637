/*
 * A named, untyped value kept in an asset's parameter list.
 */
namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class AssetParameter
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
