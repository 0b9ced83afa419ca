/*
 * Exposes two POST endpoints under a data source route for receiving Locafi detections. One takes
 * a single Detection and the other a collection, and both read an apiKey value from the request
 * header. Detection is the body shape the model binder fills: identifiers, location, optional
 * sighting time and GPS text, plus numeric readings for signal strength, temperature, light, three
 * acceleration axes and battery.
 */
namespace TsmWebService.API.Locafi
{
    using Microsoft.AspNetCore.Mvc;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    [Route("locafi/v1/{dataSourceId}/detection")]
    public class DetectionController : ControllerBase
    {
        [HttpPost("single")]
        public async Task<IActionResult> single([FromBody] Detection detection, [FromHeader] string apiKey)
        {
            return null;
        }

        [HttpPost("batch")]
        public async Task<IActionResult> batch([FromBody] IEnumerable<Detection> detections, [FromHeader] string apiKey)
        {
            return null;
        }
    }

    public class Detection
    {
        public string SBeaconId { get; set; }
        public string LocationReference { get; set; }
        /// <summary>
        /// TimeSeen is nullable, so a body that omits it binds to null rather than to a default
        /// date.
        /// </summary>
        public DateTimeOffset? TimeSeen { get; set; }
        public string User { get; set; }
        public string GpsCoordinates { get; set; }

        public double Rssi { get; set; }
        public double TemperatureInCelcius { get; set; }
        public double LightInLumens { get; set; }
        public double AccelerationX { get; set; }
        public double AccelerationY { get; set; }
        public double AccelerationZ { get; set; }
        public double Battery { get; set; }
    }
}
