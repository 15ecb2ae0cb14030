using System;

namespace BrasaVan.Sustainability.Climate
{
    /// <summary>
    /// The sun's path over an hour and how much direct sunlight falls on each face.
    /// </summary>
    /// <remarks>
    /// This lets a wall or a roof be heated by the sun hour by hour. The direct beam is
    /// worked for each face's own orientation, so a south wall and an east wall get
    /// different amounts of sun. Declination and the equation of time are the Spencer
    /// (1971) Fourier series.
    /// </remarks>
    public static class SolarGeometry
    {
        /// <summary>The orientation of a face.</summary>
        public enum Facing
        {
            North = 0,
            East = 1,
            South = 2,
            West = 3,
            Horizontal = 4,
        }

        /// <summary>The sun's declination (radians), by the Spencer (1971) series.</summary>
        public static double Declination(int dayOfYear)
        {
            // The day angle is 0 on day 1 and 2π·364/365 on day 365. Day 366 comes out at 2π and
            // so repeats day 1.
            var g = DayAngle(dayOfYear);
            return 0.006918
                 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g)
                 - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g)
                 - 0.002697 * Math.Cos(3 * g) + 0.001480 * Math.Sin(3 * g);
        }

        /// <summary>The equation of time (minutes), by the same Fourier series.</summary>
        public static double EquationOfTimeMinutes(int dayOfYear)
        {
            var g = DayAngle(dayOfYear);
            return 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g)
                 - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
        }

        /// <summary>
        /// Day 183 gives 2π·182/365 ≈ 3.133 rad.
        /// </summary>
        private static double DayAngle(int dayOfYear) => 2 * Math.PI * (dayOfYear - 1) / 365.0;

        /// <summary>
        /// Unit vector <b>from the ground towards the sun</b> (x east, y north, z up) for
        /// the <i>midpoint of an hour that starts at <paramref name="hourStartUtc"/></i>.
        /// </summary>
        public static (double X, double Y, double Z) SunDirection(
            DateTime hourStartUtc, double latitudeDeg, double longitudeDeg)
        {
            // The date is taken from the UTC hour start, so near midnight the day can differ from
            // the local calendar day.
            var n = hourStartUtc.DayOfYear;
            var decl = Declination(n);

            // Midpoint of the hour, in local solar time.
            var localTime = hourStartUtc.Hour + 0.5
                + longitudeDeg / 15.0
                + EquationOfTimeMinutes(n) / 60.0;
            // The sun moves 15° per hour from solar noon, and the angle is negative before noon. A
            // local solar time of 14.5 gives 2.5·15 = 37.5°, about 0.654 rad.
            var hourAngle = (localTime - 12.0) * 15.0 * Math.PI / 180.0;
            var lat = latitudeDeg * Math.PI / 180.0;

            // Toward the sun: x east, y north, z up.
            var x = -Math.Cos(decl) * Math.Sin(hourAngle);
            var y = Math.Sin(decl) * Math.Cos(lat) - Math.Cos(decl) * Math.Sin(lat) * Math.Cos(hourAngle);
            // z is the sine of the sun's elevation. Irradiance treats z ≤ 0 as the sun being below
            // the horizon.
            var z = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle);
            return (x, y, z);
        }

        /// <summary>The irradiance on one face: the direct beam along the face's
        /// orientation plus half the diffuse horizontal light; a horizontal face takes
        /// the global radiation.</summary>
        public static double Irradiance(Facing facing, (double X, double Y, double Z) sun,
            double globalHorizontal, double beamNormal, double diffuseHorizontal)
        {
            // A horizontal surface gets the global radiation.
            if (facing == Facing.Horizontal)
            {
                // A negative measured value is clamped to zero.
                return Math.Max(0, globalHorizontal);
            }

            if (sun.Z <= 0) // the sun is below the horizon
            {
                return Math.Max(0, diffuseHorizontal * 0.5);
            }

            // For a vertical face, the sun vector's component along the face's outward normal is
            // the cosine of incidence. The last arm covers West, since Horizontal has already
            // returned.
            var normal = facing switch
            {
                Facing.North => sun.Y,
                Facing.South => -sun.Y,
                Facing.East => sun.X,
                _ => -sun.X,
            };

            // When the sun is behind the face, the beam gives nothing.
            var direct = beamNormal * Math.Max(0, normal);
            // Clouds scatter the beam, so part of it arrives from the whole sky rather
            // than from the sun's disc.
            var diffuse = diffuseHorizontal * 0.5;
            // With a beam of 600, a normal of 0.5 and diffuse light of 100, this gives 300 + 50 =
            // 350.
            return Math.Max(0, direct) + Math.Max(0, diffuse);
        }
    }
}
