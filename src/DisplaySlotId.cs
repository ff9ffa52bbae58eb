/*
 * Holds a display slot's position and converts it to and from the text key used for saved slots.
 * Placed items carry a leading prefix, which Decode strips and records in IsPlacedItem.
 */
using System;
using System.Globalization;

namespace UniversalDisplayLib
{
    public class DisplaySlotId
    {
        public int SurfaceIndex;
        public float X;
        public float Y;
        public float Z;
        public bool IsPlacedItem;

        public const string PlacedPrefix = "p-";

        /// <summary>
        /// The placed prefix is never written here, even when IsPlacedItem is set.
        /// </summary>
        public string Encoded => Encode(SurfaceIndex, X, Z, Y);

        /// <summary>
        /// Encodes a slot id: `{surface}-{x}-{z}`, with an optional `-{y}` height appended only
        /// when the y is greater than zero.
        /// </summary>
        public static string Encode(int surfaceIndex, float x, float z, float y)
        {
            // Invariant culture keeps '.' as the decimal point in any locale. For example, (2,
            // 4.5, 10, 0) gives "2-4.5-10", and a y of 1 gives "2-4.5-10-1".
            string baseKey = surfaceIndex.ToString(CultureInfo.InvariantCulture)
                + "-" + x.ToString(CultureInfo.InvariantCulture)
                + "-" + z.ToString(CultureInfo.InvariantCulture);
            return y > 0
                ? baseKey + "-" + y.ToString(CultureInfo.InvariantCulture)
                : baseKey;
        }

        public static DisplaySlotId Decode(string slotId)
        {
            // Null or empty input, fewer than three parts, or an unparsable surface, x or z all
            // give null.
            if (string.IsNullOrEmpty(slotId)) return null;

            bool isPlaced = slotId.StartsWith(PlacedPrefix, StringComparison.Ordinal);
            string body = isPlaced ? slotId.Substring(PlacedPrefix.Length) : slotId;
            string[] parts = body.Split('-');
            // Fields after the optional height are ignored.
            if (parts.Length < 3) return null;

            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int surfaceIndex)) return null;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) return null;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return null;

            float y = 0f;
            // A missing or unparsable height leaves y at 0, because a failed TryParse writes 0.
            if (parts.Length > 3) float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y);

            return new DisplaySlotId
            {
                SurfaceIndex = surfaceIndex,
                X = x,
                Y = y,
                Z = z,
                IsPlacedItem = isPlaced,
            };
        }

        /// <summary>
        /// Returns a copy one unit higher and leaves this instance unchanged.
        /// </summary>
        public DisplaySlotId UpCopy() => new DisplaySlotId
        {
            SurfaceIndex = SurfaceIndex,
            X = X,
            Y = Y + 1,
            Z = Z,
            IsPlacedItem = IsPlacedItem,
        };

        public DisplaySlotId WithY(float y) => new DisplaySlotId
        {
            SurfaceIndex = SurfaceIndex,
            X = X,
            Y = y,
            Z = Z,
            IsPlacedItem = IsPlacedItem,
        };
    }
}
