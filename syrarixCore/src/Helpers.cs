/*
 * Sizes and runs a UV grid rasterization over a CoreMesh, converts and rotates by a project-north
 * angle, and samples sun directions and clear-sky energy for a place and date.
 * TryComputeGridDimensions sizes the grid for RasterizeGridPoints, which calls the native
 * rasterizer; RasterizeVegetationGridPoints then reads the hit points and indices back from the
 * mesh. Sun sampling turns month, day and local clock time into UTC through the location's time
 * zone in the fixed year 2020. It then computes a Julian date, altitude and azimuth, and a unit
 * vector with +X east, +Y north and +Z up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;          // For Bitmap
using System.Drawing.Imaging;  // For BitmapData, ImageLockMode
using System.Numerics;
using System.Runtime.InteropServices;
using TimeZoneConverter;
using GeoTimeZone;
using syrarix.Core.Geometry;

namespace syrarix.Core
{
    public static class Helpers
    {
        /// <summary>
        /// Project-north angles are rounded to this many decimals, so their smallest step is
        /// ProjectNorthIncrementDegrees and their largest value below 360 is
        /// ProjectNorthMaxDegrees.
        /// </summary>
        public const int ProjectNorthDecimalPlaces = 2;
        public const double ProjectNorthIncrementDegrees = 0.01;
        public const double ProjectNorthMaxDegrees = 359.99;
        /// <summary>
        /// Year used for every local date built here; 2020 is a leap year, so 29 February is a
        /// valid day.
        /// </summary>
        private const int SolarCalculationYear = 2020;

        /// <summary>
        /// Works out how many grid cells cover the mesh's UV bounds at the given spacing, padded by
        /// one spacing on each side, and the UV box those cells span. It returns false with a
        /// reason instead of throwing. Example: UV X from 0 to 10 with spacing 1 gives width 12 and
        /// uCount ceil(12/1)+1 = 13. The box then runs from -1.5 to 11.5, which is 13 cells of
        /// width 1 centred on -1 through 11.
        /// </summary>
        public static bool TryComputeGridDimensions(
            CoreMesh mesh,
            float spacing,
            out long uCount,
            out long vCount,
            out BoundingBox bitmapUVBBox,
            out float outUStep,
            out float outVStep,
            out string failureReason)
        {
            // Out values are set first so every false return leaves them at zero, default or null.
            uCount = 0;
            vCount = 0;
            bitmapUVBBox = default;
            outUStep = 0f;
            outVStep = 0f;
            failureReason = null;

            if (mesh == null)
            {
                failureReason = "Mesh must not be null.";
                return false;
            }

            if (spacing <= 0 || float.IsNaN(spacing) || float.IsInfinity(spacing))
            {
                failureReason = "Spacing must be a finite value greater than zero.";
                return false;
            }

            BoundingBox meshUV = mesh.BoundingBoxUV;

            // Math.Abs keeps the extent positive even if Min and Max are swapped; 2 * spacing adds
            // a margin cell on each side.
            double width = Math.Abs((double)meshUV.Max.X - meshUV.Min.X) + 2.0 * spacing;
            double height = Math.Abs((double)meshUV.Max.Y - meshUV.Min.Y) + 2.0 * spacing;

            if (!IsFinitePositive(width) || !IsFinitePositive(height))
            {
                failureReason = "Mesh UV bounds are invalid for grid generation.";
                return false;
            }

            // Each count is at least 2 and fits in a long; narrowing to int is left to the
            // callers.
            if (!TryComputeGridDimension(width, spacing, out uCount) ||
                !TryComputeGridDimension(height, spacing, out vCount))
            {
                failureReason = "Requested analysis grid is too large to index safely.";
                return false;
            }

            float uStart = meshUV.Min.X;
            float vStart = meshUV.Min.Y;

            // Both axes use the same spacing, so cells are square; the range check guards the
            // casts to float below.
            double uStepDouble = spacing;
            double vStepDouble = spacing;
            if (!IsFinitePositive(uStepDouble) || !IsFinitePositive(vStepDouble) ||
                uStepDouble > float.MaxValue || vStepDouble > float.MaxValue)
            {
                failureReason = "Requested analysis grid step is invalid.";
                return false;
            }

            float uStep = (float)uStepDouble;
            float vStep = (float)vStepDouble;
            outUStep = uStep;
            outVStep = vStep;

            // Compute bounding box encompassing centers
            double minX = uStart - uStep - spacing / 2.0;
            double minY = vStart - vStep - spacing / 2.0;

            // Cell centres run from one step before the UV minimum to uStart + (uCount - 2) *
            // step, which is uCount centres; half a spacing on each side turns centres into cell
            // edges.
            double maxX = uStart + (uCount - 2) * uStep + spacing / 2.0;
            double maxY = vStart + (vCount - 2) * vStep + spacing / 2.0;

            // Checked in double before casting, so a huge grid fails here instead of becoming
            // float infinity.
            if (!IsFiniteFloat(minX) || !IsFiniteFloat(minY) ||
                !IsFiniteFloat(maxX) || !IsFiniteFloat(maxY))
            {
                failureReason = "Requested analysis grid bounds are too large.";
                return false;
            }

            bitmapUVBBox = new BoundingBox
            {
                Min = new Vector3f((float)minX, (float)minY, 0),
                Max = new Vector3f((float)maxX, (float)maxY, 0)
            };

            return true;
        }

        /// <summary>
        /// Sizes the grid via TryComputeGridDimensions, narrows the counts to int, and runs the
        /// native rasterizer over the mesh, returning the number of grid points it reports as hits.
        /// Every failure throws: null mesh, bad spacing, a grid too large for int indexing, or a
        /// hit count outside 0 to uCount * vCount.
        /// </summary>
        public static int RasterizeGridPoints(
            CoreMesh mesh,
            float spacing,
            out int uCount,
            out int vCount,
            out BoundingBox bitmapUVBBox,
            out float outUStep,
            out float outVStep)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (spacing <= 0 || float.IsNaN(spacing) || float.IsInfinity(spacing))
                throw new ArgumentException("Spacing must be a finite value greater than zero.");

            if (!TryComputeGridDimensions(
                mesh,
                spacing,
                out long uCountLong,
                out long vCountLong,
                out bitmapUVBBox,
                out outUStep,
                out outVStep,
                out string failureReason))
            {
                throw new InvalidOperationException(failureReason);
            }

            long totalPixelsLong;
            try
            {
                // checked makes an overflowing product throw, which is rethrown with the same
                // message as the sizing failure.
                totalPixelsLong = checked(uCountLong * vCountLong);
            }
            catch (OverflowException)
            {
                throw new InvalidOperationException("Requested analysis grid is too large to index safely.");
            }

            // The native call takes int counts, so each axis and the product must fit in int.
            if (uCountLong > int.MaxValue || vCountLong > int.MaxValue || totalPixelsLong > int.MaxValue)
                throw new InvalidOperationException("Requested analysis grid exceeds the current rasterizer limits.");

            uCount = (int)uCountLong;
            vCount = (int)vCountLong;
            int totalPixels = (int)totalPixelsLong;

            BoundingBox meshUV = mesh.BoundingBoxUV;
            float uStart = meshUV.Min.X;
            float vStart = meshUV.Min.Y;

            // Lower the start slightly to ensure the leftmost/bottom-most points inside the mesh are rasterized safely
            float pixelExpansion = 0.01f; 
            // The start moves back by one step less 0.01, so the first sample sits just inside the
            // margin cell. Example: Min.X 0 and step 1 give uStart -0.99.
            uStart -= (outUStep - pixelExpansion);
            vStart -= (outVStep - pixelExpansion);

            int hits = NativeMethods.RasterizeUVGrid(
                mesh.NativePtr,
                uCount,
                vCount,
                outUStep,
                outVStep,
                uStart,
                vStart
            );

            // The hit count sizes arrays later, so it must lie between 0 and the pixel count.
            if (hits < 0 || hits > totalPixels)
                throw new InvalidOperationException("Native rasterizer returned an invalid hit count.");

            return hits;
        }

        /// <summary>
        /// Rasterizes the grid, then builds one VegetationGridPoint per hit from the mesh's valid
        /// points and grid indices. Each point carries its cell coordinates and a seed mixed from
        /// distributionSeed and those coordinates, so the same mesh and arguments give the same
        /// seeds. No hits give an empty array.
        /// </summary>
        public static VegetationGridPoint[] RasterizeVegetationGridPoints(
            CoreMesh mesh,
            float spacing,
            int distributionSeed,
            float jitter,
            out int uCount,
            out int vCount,
            out BoundingBox bitmapUVBBox,
            out float outUStep,
            out float outVStep)
        {
            ClampVegetationJitter(jitter);
            int hits = RasterizeGridPoints(
                mesh,
                spacing,
                out uCount,
                out vCount,
                out bitmapUVBBox,
                out outUStep,
                out outVStep);

            if (hits <= 0)
                return Array.Empty<VegetationGridPoint>();

            // These arrays are read from the mesh after the native call and must line up with
            // hits: three coordinates and one grid index per hit, or it throws.
            float[] points = mesh.GetValidPoints();
            int[] indices = mesh.GetValidIndices();
            if (points.Length != hits * 3 || indices.Length != hits)
                throw new InvalidOperationException("Native rasterizer returned inconsistent vegetation grid data.");

            var result = new VegetationGridPoint[hits];
            int pointOffset = 0;
            for (int hitIndex = 0; hitIndex < hits; hitIndex++)
            {
                // Grid indices are row-major with u fastest. Example: uCount 13 and index 30 give
                // u 4 and v 2.
                int globalIndex = indices[hitIndex];
                int u = uCount > 0 ? globalIndex % uCount : globalIndex;
                int v = uCount > 0 ? globalIndex / uCount : 0;
                int cellSeed = CreateVegetationGridCellSeed(distributionSeed, u, v);
                var center = new Vector3d(points[pointOffset], points[pointOffset + 1], points[pointOffset + 2]);

                result[hitIndex] = new VegetationGridPoint(center, u, v, globalIndex, cellSeed);
                pointOffset += 3;
            }

            return result;
        }

        /// <summary>
        /// Computes count = ceil(length / spacing) + 1, rejecting non-finite results, counts below
        /// 2 and counts beyond long. Example: length 12.5 and spacing 1 give 14.
        /// </summary>
        private static bool TryComputeGridDimension(double length, double spacing, out long count)
        {
            count = 0;
            double countDouble = Math.Ceiling(length / spacing) + 1.0;
            if (!double.IsFinite(countDouble) || countDouble < 2.0 || countDouble > long.MaxValue)
                return false;

            count = (long)countDouble;
            return true;
        }

        private static bool IsFinitePositive(double value) => double.IsFinite(value) && value > 0.0;

        /// <summary>
        /// True when the double can be cast to float without becoming infinite.
        /// </summary>
        private static bool IsFiniteFloat(double value) =>
            double.IsFinite(value) &&
            value >= -float.MaxValue &&
            value <= float.MaxValue;

        /// <summary>
        /// NaN and infinity map to 0; other values are clamped into 0 to 1.
        /// </summary>
        private static float ClampVegetationJitter(float jitter)
        {
            if (float.IsNaN(jitter) || float.IsInfinity(jitter))
                return 0f;

            return Math.Clamp(jitter, 0f, 1f);
        }

        /// <summary>
        /// Mixes the seed with the cell coordinates in unchecked int arithmetic, so overflow wraps
        /// instead of throwing; a zero seed is swapped for a fixed nonzero one. Multiplication
        /// binds tighter than ^, so this is (((seed*397)^u)*397)^v. Example: seed 2, u 1 and v 0
        /// give 794^1 = 795, then 795*397 = 315615.
        /// </summary>
        public static int CreateVegetationGridCellSeed(int distributionSeed, int u, int v)
        {
            int seed = distributionSeed == 0 ? 1729 : distributionSeed;
            unchecked
            {
                return ((seed * 397) ^ u) * 397 ^ v;
            }
        }

        /// <summary>
        /// Applies a dilation algorithm to an System.Drawing.Bitmap (PARGB Format),
        /// permanently spreading color outwards to adjacent transparent pixels.
        /// </summary>
        public static void DilateBitmap(Bitmap bmp, int padding)
        {
            // The whole bitmap is locked in its existing pixel format, so native code sees the
            // layout the bitmap already uses.
            Rectangle bounds = new Rectangle(0, 0, bmp.Width, bmp.Height);

            // Lock the bits to get direct access to the memory buffer
            BitmapData data = bmp.LockBits(bounds, ImageLockMode.ReadWrite, bmp.PixelFormat);
            try
            {
                // Pass memory directly over to C++ via P/Invoke
                NativeMethods.DilateImage(data.Scan0, bmp.Width, bmp.Height, padding);
            }
            finally
            {
                // Always unlock the bits again
                bmp.UnlockBits(data);
            }
        }

        /// <summary>
        /// Applies a dilation algorithm to a raw byte array buffer in memory.
        /// </summary>
        public static void DilateByteArray(byte[] data, int width, int height, int stride, int padding)
        {
            // Null data or a length other than stride * height throws before anything is pinned.
            if (data == null || data.Length != stride * height)
                throw new ArgumentException("Invalid data size or stride.");

            // Pinning stops the garbage collector from moving the array while native code works
            // through the pointer; finally frees the handle even if the native call throws.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                IntPtr ptr = Marshal.UnsafeAddrOfPinnedArrayElement(data, 0);
                NativeMethods.DilateImage(ptr, width, height, padding);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
        }

        /// <summary>
        /// Wraps an angle into 0 up to 360. C# % keeps the dividend's sign, so negatives need the
        /// extra 360: -30 % 360 is -30, then 330; 725 gives 5.
        /// </summary>
        public static double NormalizeProjectNorthDegrees(double angle)
        {
            angle %= 360.0;
            if (angle < 0)
            {
                angle += 360.0;
            }

            return angle;
        }

        /// <summary>
        /// Rounds to two decimals before wrapping, so 359.996 becomes 360.00 and then 0, and 10.125
        /// becomes 10.13.
        /// </summary>
        public static double RoundProjectNorthDegrees(double angle) =>
            NormalizeProjectNorthDegrees(
                Math.Round(angle, ProjectNorthDecimalPlaces, MidpointRounding.AwayFromZero));

        /// <summary>
        /// Turns a project-north bearing into an angle from the X axis: 30 gives 60, and 120 gives
        /// -30, wrapped to 330.
        /// </summary>
        public static double ProjectNorthToXAxisAngleDegrees(double projectNorthDegrees) =>
            NormalizeProjectNorthDegrees(90.0 - projectNorthDegrees);

        /// <summary>
        /// The mapping a -&gt; 90 - a is its own inverse, so the same function converts back: 60
        /// gives 30.
        /// </summary>
        public static double XAxisAngleToProjectNorthDegrees(double xAxisAngleDegrees) =>
            ProjectNorthToXAxisAngleDegrees(xAxisAngleDegrees);

        /// <summary>
        /// Rotates clockwise in the XY plane by the normalized angle and leaves Z untouched.
        /// Example: 90 degrees sends (0, 1, 0) to (1, 0, 0).
        /// </summary>
        public static Vector3f ApplyProjectNorthRotation(Vector3f vector, double projectNorthDegrees)
        {
            double rad = NormalizeProjectNorthDegrees(projectNorthDegrees) * Math.PI / 180.0;
            double c = Math.Cos(rad);
            double s = Math.Sin(rad);
            return new Vector3f(
                (float)(c * vector.X + s * vector.Y),
                (float)(-s * vector.X + c * vector.Y),
                vector.Z);
        }

        /// <summary>
        /// Double-precision twin of the float overload, with the same rotation.
        /// </summary>
        public static Vector3d ApplyProjectNorthRotation(Vector3d vector, double projectNorthDegrees)
        {
            double rad = NormalizeProjectNorthDegrees(projectNorthDegrees) * Math.PI / 180.0;
            double c = Math.Cos(rad);
            double s = Math.Sin(rad);
            return new Vector3d(
                c * vector.X + s * vector.Y,
                -s * vector.X + c * vector.Y,
                vector.Z);
        }

        /// <summary>
        /// Rotating by the negated angle undoes ApplyProjectNorthRotation.
        /// </summary>
        public static Vector3d RemoveProjectNorthRotation(Vector3d vector, double projectNorthDegrees) =>
            ApplyProjectNorthRotation(vector, -projectNorthDegrees);

        /// <summary>
        /// Same sampling as the overload below, with the morning count discarded.
        /// </summary>
        public static Vector3f[] GenerateSunVectors(double latitude, double longitude, int month, int day, int startHour, int endHour, int minuteStep = 60, SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            return GenerateSunVectors(latitude, longitude, month, day, startHour, endHour, out _, minuteStep, timeMode);
        }

        /// <summary>
        /// Samples sun directions from startHour to endHour every minuteStep minutes of local time
        /// and keeps only those above the horizon, in time order. When endHour is not after
        /// startHour the span runs past midnight: 20 to 4 covers 480 minutes, and equal hours cover
        /// a full day. numMorningDirections counts kept samples whose local hour is before 12.
        /// minuteStep must be positive, or i never advances.
        /// </summary>
        public static Vector3f[] GenerateSunVectors(double latitude, double longitude, int month, int day, int startHour, int endHour, out int numMorningDirections, int minuteStep = 60, SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            TimeZoneInfo timeZoneInfo = GetTimeZoneInfo(latitude, longitude);
            int totalMinutes;
            if (endHour > startHour)
            {
                totalMinutes = (endHour - startHour) * 60;
            }
            else
            {
                totalMinutes = (24 + endHour - startHour) * 60;
            }
            List<Vector3f> vectors = new List<Vector3f>();
            int sampleStartMinutes = startHour * 60;
            numMorningDirections = 0;

            for (int i = 0; i < totalMinutes; i += minuteStep)
            {
                // The quotient stored in minutesOfDay is a whole-day offset and localMinutes is
                // the minute within that day. Example: start 20 and i 300 give 1500 minutes, so
                // offset 1 and local 01:00.
                int minutesOfDay = Math.DivRem(sampleStartMinutes + i, 24 * 60, out int localMinutes);
                // Adding days moves to the next calendar date; since dates are rebuilt in 2020,
                // stepping past 31 December lands on 1 January of that same year.
                DateTime day0 = CreateLocalTime(month, day, 0, 0).AddDays(minutesOfDay);

                DateTime utcTime = GetUtcTimeForLocalTime(timeZoneInfo, day0.Month, day0.Day, localMinutes / 60, localMinutes % 60, timeMode);

                Vector3f vector = CalculateSunVector(latitude, longitude, utcTime);

                // CalculateSunVector returns a zero vector at or below the horizon, so Z > 0 drops
                // exactly those samples.
                if (vector.Z > 0) // Sun is above horizon
                {
                    vectors.Add(vector);
                    int localHour = localMinutes / 60;
                    if (localHour % 24 < 12) numMorningDirections++;
                }
            }

            return vectors.ToArray();
        }

        /// <summary>
        /// Same sampling and midnight wrap as GenerateSunVectors. It also returns, index for index
        /// with the vectors, each kept sample's local clock time as fractional hours: 13:30 gives
        /// 13.5, and samples after midnight restart from 0.
        /// </summary>
        public static Vector3f[] GenerateSunVectorsWithTimes(double latitude, double longitude, int month, int day, int startHour, int endHour, out float[] localHours, int minuteStep = 60, SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            TimeZoneInfo timeZoneInfo = GetTimeZoneInfo(latitude, longitude);
            int totalMinutes;
            if (endHour > startHour)
            {
                totalMinutes = (endHour - startHour) * 60;
            }
            else
            {
                totalMinutes = (24 + endHour - startHour) * 60;
            }
            List<Vector3f> vectors = new List<Vector3f>();
            List<float> hoursList = new List<float>();
            int sampleStartMinutes = startHour * 60;

            for (int i = 0; i < totalMinutes; i += minuteStep)
            {
                int minutesOfDay = Math.DivRem(sampleStartMinutes + i, 24 * 60, out int localMinutes);
                DateTime day0 = CreateLocalTime(month, day, 0, 0).AddDays(minutesOfDay);

                DateTime utcTime = GetUtcTimeForLocalTime(timeZoneInfo, day0.Month, day0.Day, localMinutes / 60, localMinutes % 60, timeMode);

                Vector3f vector = CalculateSunVector(latitude, longitude, utcTime);

                if (vector.Z > 0) // Sun is above horizon
                {
                    vectors.Add(vector);
                    hoursList.Add(localMinutes / 60f);
                }
            }

            localHours = hoursList.ToArray();
            return vectors.ToArray();
        }

        /// <summary>
        /// Finds the local clock hour of highest sun by sampling the whole day every 6 minutes, 240
        /// samples including those below the horizon. It picks the largest Z, then fits a parabola
        /// through that sample and its two neighbours. Example: Z values 0.9, 1.0 and 0.95 give
        /// curvature -0.15 and offset 0.5 * -0.05 / -0.15 ≈ 0.167 samples, about 1 minute later. If
        /// no sample beats negative infinity it returns 12.0.
        /// </summary>
        public static double EstimateSolarNoonLocalHour(double latitude, double longitude, int month, int day, SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            TimeZoneInfo timeZoneInfo = GetTimeZoneInfo(latitude, longitude);
            int bestMinute = -1;
            double maxZ = double.NegativeInfinity;
            const int sampleStep = 6;
            const int coarseCount = 1440 / sampleStep;
            var zValues = new double[coarseCount];

            int count = 0;
            for (int lm = 0; lm < (24 * 60); lm += sampleStep)
            {
                DateTime utcTime = GetUtcTimeForLocalTime(timeZoneInfo, month, day, lm / 60, lm % 60, timeMode);
                Vector3f v = CalculateSunVector(latitude, longitude, utcTime, includeBelowHorizon: true);
                zValues[count] = v.Z;
                if (v.Z > maxZ)
                {
                    maxZ = v.Z;
                    bestMinute = lm;
                }
                count++;
            }

            if (bestMinute < 0 || double.IsNegativeInfinity(maxZ))
                return 12.0;

            int bestIndex = bestMinute / sampleStep;
            double refinedMinute = bestMinute;

            // A peak at the first or last sample lacks a neighbour and is returned unrefined; the
            // shift is clamped to one sample either way.
            if (bestIndex > 0 && bestIndex < zValues.Length - 1)
            {
                double y0 = zValues[bestIndex - 1];
                double y1 = zValues[bestIndex];
                double y2 = zValues[bestIndex + 1];
                double curvature = y0 - 2.0 * y1 + y2;

                // A flat triple has no vertex to fit, so the coarse minute is kept.
                if (Math.Abs(curvature) > 1e-12)
                {
                    double offset = 0.5 * (y0 - y2) / curvature;
                    refinedMinute = bestMinute + Math.Clamp(offset, -1.0, 1.0) * sampleStep;
                }
            }

            return refinedMinute / 60.0;
        }

        /// <summary>
        /// Hour-only overloads use minute 0, and overloads without includeBelowHorizon return a
        /// zero vector when the sun is at or below the horizon.
        /// </summary>
        public static Vector3f GenerateSunVectorAtTime(double latitude, double longitude, int month, int day, int hour, SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            DateTime utcTime = GetUtcTimeForLocalHour(latitude, longitude, month, day, hour, timeMode);
            return CalculateSunVector(latitude, longitude, utcTime);
        }

        public static Vector3f GenerateSunVectorAtTime(double latitude, double longitude, int month, int day, int hour, bool includeBelowHorizon, SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            DateTime utcTime = GetUtcTimeForLocalHour(latitude, longitude, month, day, hour, timeMode);
            return CalculateSunVector(latitude, longitude, utcTime, includeBelowHorizon);
        }

        public static Vector3f GenerateSunVectorAtTime(double latitude, double longitude, int month, int day, int hour, int minute, SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            DateTime utcTime = GetUtcTimeForLocalTime(latitude, longitude, month, day, hour, minute, timeMode);
            return CalculateSunVector(latitude, longitude, utcTime);
        }

        public static Vector3f GenerateSunVectorAtTime(double latitude, double longitude, int month, int day, int hour, int minute, bool includeBelowHorizon, SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            DateTime utcTime = GetUtcTimeForLocalTime(latitude, longitude, month, day, hour, minute, timeMode);
            return CalculateSunVector(latitude, longitude, utcTime, includeBelowHorizon);
        }

        /// <summary>
        /// Takes a resolved TimeZoneInfo, so repeated calls skip the location lookup the other
        /// overloads perform on each call.
        /// </summary>
        public static Vector3f GenerateSunVectorAtTime(
            double latitude,
            double longitude,
            TimeZoneInfo timeZoneInfo,
            int month,
            int day,
            int hour,
            int minute,
            bool includeBelowHorizon,
            SolarTimeMode timeMode = SolarTimeMode.CivilLocalTime)
        {
            DateTime utcTime = GetUtcTimeForLocalTime(timeZoneInfo, month, day, hour, minute, timeMode);
            return CalculateSunVector(latitude, longitude, utcTime, includeBelowHorizon);
        }

        internal static DateTime GetUtcTimeForLocalHour(
            double latitude,
            double longitude,
            int month,
            int day,
            int hour,
            SolarTimeMode timeMode)
        {
            return GetUtcTimeForLocalTime(latitude, longitude, month, day, hour, 0, timeMode);
        }

        private static DateTime GetUtcTimeForLocalTime(
            double latitude,
            double longitude,
            int month,
            int day,
            int hour,
            int minute,
            SolarTimeMode timeMode)
        {
            return GetUtcTimeForLocalTime(
                GetTimeZoneInfo(latitude, longitude),
                month,
                day,
                hour,
                minute,
                timeMode);
        }

        /// <summary>
        /// Builds the local time in 2020, subtracts the zone's offset and marks the result UTC.
        /// Example: 12:00 with offset +02:00 gives 10:00 UTC.
        /// </summary>
        private static DateTime GetUtcTimeForLocalTime(
            TimeZoneInfo timeZoneInfo,
            int month,
            int day,
            int hour,
            int minute,
            SolarTimeMode timeMode)
        {
            DateTime localTime = CreateLocalTime(month, day, hour, minute);
            TimeSpan offset = GetUtcOffset(timeZoneInfo, localTime, timeMode);
            return DateTime.SpecifyKind(localTime - offset, DateTimeKind.Utc);
        }

        /// <summary>
        /// Looks up the IANA zone name for the coordinates, then converts that name to a
        /// TimeZoneInfo with TimeZoneConverter.
        /// </summary>
        private static TimeZoneInfo GetTimeZoneInfo(double latitude, double longitude)
        {
            string ianaZone = TimeZoneLookup.GetTimeZone(latitude, longitude).Result;
            return TZConvert.GetTimeZoneInfo(ianaZone);
        }

        public static TimeZoneInfo GetTimeZoneInfoForLocation(double latitude, double longitude)
        {
            return GetTimeZoneInfo(latitude, longitude);
        }

        /// <summary>
        /// LocalStandardTime ignores daylight saving and uses the base offset. Civil time uses the
        /// offset in force at that local time. A clock time skipped by a spring-forward change is
        /// invalid, so the search steps forward a minute at a time, up to 180 minutes, and uses the
        /// first valid time's offset. If none is found, the original time's offset is used.
        /// </summary>
        private static TimeSpan GetUtcOffset(TimeZoneInfo timeZoneInfo, DateTime localTime, SolarTimeMode timeMode)
        {
            if (timeMode == SolarTimeMode.LocalStandardTime)
            {
                return timeZoneInfo.BaseUtcOffset;
            }

            if (!timeZoneInfo.IsInvalidTime(localTime))
            {
                return timeZoneInfo.GetUtcOffset(localTime);
            }

            var shifted = localTime;
            for (int i = 0; i < 180; i++)
            {
                shifted = shifted.AddMinutes(1);
                if (!timeZoneInfo.IsInvalidTime(shifted))
                {
                    return timeZoneInfo.GetUtcOffset(shifted);
                }
            }

            return timeZoneInfo.GetUtcOffset(localTime);
        }

        /// <summary>
        /// Clamps each field into range instead of throwing, so month 13 becomes 12 and 31 April
        /// becomes 30 April.
        /// </summary>
        internal static DateTime CreateLocalTime(int month, int day, int hour, int minute)
        {
            month = Math.Clamp(month, 1, 12);
            day = Math.Clamp(day, 1, DateTime.DaysInMonth(SolarCalculationYear, month));
            hour = Math.Clamp(hour, 0, 23);
            minute = Math.Clamp(minute, 0, 59);
            return new DateTime(SolarCalculationYear, month, day, hour, minute, 0, DateTimeKind.Unspecified);
        }

        public static Vector3f CalculateSunVector(double latitude, double longitude, DateTime utcTime)
        {
            return CalculateSunVector(latitude, longitude, utcTime, false);
        }

        /// <summary>
        /// Converts UTC to a Julian date, gets altitude and azimuth in degrees, and returns the
        /// unit direction toward the sun. Azimuth 0 points to +Y and 90 to +X, so a sun due south
        /// at 30 degrees gives about (0, -0.866, 0.5). Unless includeBelowHorizon is set, altitude
        /// at or below 0 yields the zero vector.
        /// </summary>
        public static Vector3f CalculateSunVector(double latitude, double longitude, DateTime utcTime, bool includeBelowHorizon)
        {
            double jd = ToJulianDate(utcTime);
            var sunPos = CalculateSolarPosition(jd, latitude, longitude);

            double altitude = sunPos[0];
            double azimuth = sunPos[1];

            if (!includeBelowHorizon && altitude <= 0)
            {
                return new Vector3f(0, 0, 0);
            }

            double altRad = altitude * Math.PI / 180.0;
            double azimuthRad = azimuth * Math.PI / 180.0;

            float x = (float)(Math.Cos(altRad) * Math.Sin(azimuthRad));
            float y = (float)(Math.Cos(altRad) * Math.Cos(azimuthRad));
            float z = (float)(Math.Sin(altRad));

            return new Vector3f(x, y, z);
        }

        /// <summary>
        /// Gregorian Julian date from the date's fields, ignoring Kind; January and February count
        /// as months 13 and 14 of the previous year. Example: 1 January 2000 at 12:00 gives y 1999,
        /// m 13, b -13 and JD 2451545.0.
        /// </summary>
        private static double ToJulianDate(DateTime dateTime)
        {
            int y = dateTime.Year;
            int m = dateTime.Month;
            int d = dateTime.Day;
            double h = dateTime.Hour + dateTime.Minute / 60.0 + dateTime.Second / 3600.0;

            if (m <= 2)
            {
                y--;
                m += 12;
            }

            double a = Math.Floor(y / 100.0);
            double b = 2 - a + Math.Floor(a / 4.0);
            double jd = Math.Floor(365.25 * (y + 4716)) + Math.Floor(30.6001 * (m + 1)) + d + b - 1524.5 + h / 24.0;
            return jd;
        }

        /// <summary>
        /// Low-precision solar position: T counts Julian centuries from JD 2451545. From it come
        /// mean longitude L0, mean anomaly M, equation of centre C, ecliptic longitude lambda,
        /// obliquity e, right ascension and declination. The sidereal angle includes the observer's
        /// longitude, so subtracting right ascension gives the hour angle held in
        /// localSiderealTime. Returns altitude, then azimuth, in degrees.
        /// </summary>
        private static double[] CalculateSolarPosition(double jd, double latitude, double longitude)
        {
            double T = (jd - 2451545.0) / 36525.0;

            double L0 = 280.46 + 36000.77 * T + 0.000387933 * T * T;
            L0 = NormalizeAngle(L0);

            double M = 357.528 + 35999.05 * T + 0.0001559 * T * T;
            M = NormalizeAngle(M);

            double C = 1.915 * Math.Sin(M * Math.PI / 180.0) +
                       0.02 * Math.Sin(2 * M * Math.PI / 180.0);

            double lambda = L0 + C;
            lambda = NormalizeAngle(lambda);

            double e = 23.439 - 0.0000004 * T; // Mean obliquity of the ecliptic
            double rightAscensionRad = Math.Atan2(
                Math.Cos(e * Math.PI / 180.0) * Math.Sin(lambda * Math.PI / 180.0),
                Math.Cos(lambda * Math.PI / 180.0));
            double rightAscension = NormalizeAngle(rightAscensionRad * 180.0 / Math.PI);

            double declination = Math.Asin(
                Math.Sin(e * Math.PI / 180.0) * Math.Sin(lambda * Math.PI / 180.0)) * 180.0 / Math.PI;

            double gmst = NormalizeAngle(280.46 + 360.9856473 * (jd - 2451545.0) + longitude);
            double localSiderealTime = NormalizeAngle(gmst - rightAscension);

            double latRad = latitude * Math.PI / 180.0;
            double hourAngleRad = localSiderealTime * Math.PI / 180.0;
            double decRad = declination * Math.PI / 180.0;

            double altitude = Math.Asin(
                Math.Sin(latRad) * Math.Sin(decRad) +
                Math.Cos(latRad) * Math.Cos(decRad) * Math.Cos(hourAngleRad));
            altitude = altitude * 180.0 / Math.PI;

            // The atan2 result is measured from south, so adding 180 gives a bearing from north;
            // at hour angle 0 with the sun south of the observer the bearing is 180.
            double azimuth = Math.Atan2(
                Math.Sin(hourAngleRad),
                Math.Cos(hourAngleRad) * Math.Sin(latRad) - Math.Tan(decRad) * Math.Cos(latRad));
            azimuth = NormalizeAngle((azimuth * 180.0 / Math.PI) + 180.0);

            return new double[] { altitude, azimuth };
        }

        /// <summary>
        /// Clear-sky horizontal irradiance is extraterrestrial normal irradiance, which varies
        /// about 3.3% over the year, times the altitude sine and the clearness index. Example: day
        /// 1, sine 0.5 and clearness 0.7 give about 1412 * 0.5 * 0.7 ≈ 494. The result is 0 with
        /// the sun at or below the horizon.
        /// </summary>
        public static double ComputeClearSkyGHI(double sinAltitude, int dayOfYear, double clearnessIndex)
        {
            if (sinAltitude <= 0) return 0;

            // G_on = 1367 * (1 + 0.033 * cos(2π * dayOfYear / 365))
            double gOn = 1367.0 * (1.0 + 0.033 * Math.Cos(2.0 * Math.PI * dayOfYear / 365.0));

            // clr = G_on * sin(altitude)
            double clr = gOn * sinAltitude;

            // G_hor = clearness * clr
            return clearnessIndex * clr;
        }

        /// <summary>
        /// Each sample's irradiance is held for minuteStep minutes and the sum is divided by 1000.
        /// Z serves as the altitude sine because CalculateSunVector returns unit vectors, and zero
        /// vectors add nothing. Example: six hourly samples at 500 give 3000 Wh, so 3.0.
        /// </summary>
        public static double ComputeTotalEnergy(Vector3f[] sunVectors, int minuteStep, int dayOfYear, double clearnessIndex)
        {
            double totalEnergyWh = 0;
            double stepHours = minuteStep / 60.0;

            for (int i = 0; i < sunVectors.Length; i++)
            {
                double ghi = ComputeClearSkyGHI(sunVectors[i].Z, dayOfYear, clearnessIndex);
                totalEnergyWh += ghi * stepHours;
            }

            return totalEnergyWh / 1000.0; // Return kWh
        }

        /// <summary>
        /// Wraps into 0 up to 360 by repeated steps of 360, so unlike % it never returns a negative
        /// value; the loop count grows with the input's size.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
#pragma warning disable S127 // "for" loop stop conditions should be invariant:
            // Refactoring would make the code less readable and intention clear/in line with formula docs
            while (angle < 0) angle += 360.0;
            while (angle >= 360.0) angle -= 360.0;
#pragma warning restore S127
            return angle;
        }
    }
}
