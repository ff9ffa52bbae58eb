/*
 * Builds a ShowRule from a JSON value, taking any missing field from a fallback rule so absent
 * settings keep their defaults.
 */
using Vintagestory.API.Datastructures;
using VSJsonObject = Vintagestory.API.Datastructures.JsonObject;

namespace UniversalDisplayLib.Materials
{
    public sealed class ShowRule
    {
        public string Vanilla = "all";
        public string Modded = "none";

        public static ShowRule Parse(VSJsonObject json, ShowRule fallback)
        {
            // A null fallback becomes a rule with the field defaults, so later reads never
            // dereference null.
            if (fallback == null) fallback = new ShowRule();
            if (json == null || !json.Exists) return fallback;

            // Shorthand: a bare string sets the vanilla rule; the modded rule keeps the fallback.
            if (json.Token is Newtonsoft.Json.Linq.JValue)
            {
                return new ShowRule
                {
                    Vanilla = json.AsString(fallback.Vanilla),
                    Modded = fallback.Modded,
                };
            }

            // In object form each key falls back on its own, so {"modded":"all"} keeps the
            // fallback's vanilla value.
            return new ShowRule
            {
                Vanilla = json["vanilla"].AsString(fallback.Vanilla),
                Modded = json["modded"].AsString(fallback.Modded),
            };
        }
    }
}
