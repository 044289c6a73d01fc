/*
 * Machine metadata made of one identifier string and four version strings, all settable, with no
 * behaviour.
 */
namespace Middleware.DataModel.DTO.v2
{
    public class MetadataDTO
    {
        public string TeamViewerId { get; set; }
        public string Version { get; set; }
        public string Version2 { get; set; }
        public string Version3 { get; set; }
        public string Version4 { get; set; }
    }
}
