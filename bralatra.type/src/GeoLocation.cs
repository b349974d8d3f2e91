/*
 * A latitude and longitude pair whose ToString writes each absolute value in "F" format, followed
 * by a hemisphere letter. Example: -33.5, 151.2 gives "33.50S151.20E" when the culture uses two
 * decimals. Zero counts as N or E.
 */
namespace bralatra.type
{
    public struct GeoLocation
    {
		public double Latitude;
		public double Longitude;

		public GeoLocation(double latitude,double longitude)
        {
			Latitude = latitude;
			Longitude = longitude;
        }

        public override string ToString()
        {
			return string.Format("{0:F}{1}{2:F}{3}", 
			                     	(Latitude<0)?-Latitude:Latitude, 
			                     	(Latitude<0)?'S':'N', 
			                     	(Longitude<0)?-Longitude:Longitude,
			                     	(Longitude<0)?'W':'E'
			                    );
        }
    }
}
