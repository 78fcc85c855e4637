/*
 * Holds an asset's identifier and its named parameters, with a lookup by parameter type and name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class Asset
    {
        public string Uid { get; set; }

        public List<AssetParameter> Parameters { get; set; } = new List<AssetParameter>();

        public T GetParameter<T>(string name) where T : AssetParameter
        {
            // Returns null when nothing matches; the name comparison is ordinal and
            // case-sensitive.
            return Parameters.OfType<T>().FirstOrDefault(parameter => parameter.Name == name);
        }
    }
}
