/*
 * Maps comparison operator text to OperatorType values, accepting alternative spellings for
 * equality and inequality.
 */
using System.Collections.Generic;

namespace Alledor
{
    static class OperatorTypeFactory
    {
        static readonly IReadOnlyDictionary<string, OperatorType> map = new Dictionary<string, OperatorType>
        {
            ["=="] = OperatorType.Equal,
            ["="] = OperatorType.Equal,
            ["!="] = OperatorType.Unequal,
            ["<>"] = OperatorType.Unequal,
            [">="] = OperatorType.Over,
            ["<="] = OperatorType.Below,
            [">"] = OperatorType.Above,
            ["<"] = OperatorType.Under
        };

        /// <summary>
        /// Lookup is exact and case-sensitive; text not in the map throws KeyNotFoundException.
        /// </summary>
        public static OperatorType Create(string text) => map[text];
    }
}
