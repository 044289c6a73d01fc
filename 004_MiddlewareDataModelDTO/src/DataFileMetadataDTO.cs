/*
 * Metadata of a stored data file; the GUID and last update time are nullable.
 */
using System;

namespace Middleware.DataModel.DTO.v2
{
    public class DataFileMetadataDTO
    {
        public Guid? DataFileGuid { get; set; }
        public string Filename { get; set; }
        public DateTime? LastUpdated { get; set; }
    }
}
