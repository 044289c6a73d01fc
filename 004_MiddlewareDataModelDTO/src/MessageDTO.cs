/*
 * A message with subject, body and time, and its type stored as an integer.
 */
using System;

namespace Middleware.DataModel.DTO.v2
{
    public class MessageDTO
    {
        public string Body { get; set; }
        public DateTime MessageTime { get; set; }
        public int MessageType { get; set; }
        public string Subject { get; set; }
    }
}
