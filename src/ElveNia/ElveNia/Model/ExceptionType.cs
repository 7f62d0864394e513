/*
 * Error report that PopupHelper serializes to JSON and posts, carrying the exception text with
 * device and app details.
 */
using System;

namespace ElveNia.Model
{
    class ExceptionType
    {
        public string Version { get; set; }
        public DateTime Time { get; set; }

        public string Exception { get; set; }

        public string OperatingSystemVersion { get; set; }

        public string DeviceModel { get; set; }

        public string Detail { get; set; }

        public string Which { get; set; }
    }
}
