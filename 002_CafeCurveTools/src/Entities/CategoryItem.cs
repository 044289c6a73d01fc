/*
 * A category entry of four text fields, index, code, image and select, with no behavior.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class CategoryItem
    {
        public string Idx { get; set; }
        public string Code { get; set; }
        public string Image { get; set; }
        public string Select { get; set; }
    }
}
