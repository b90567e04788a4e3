/*
 * Stateless boolean rules and a warm-up time calculation, each depending only on its arguments.
 */
using System;

namespace JallaFen;

internal static class WorldVisualRules
{
    internal static bool Rereads(bool sameZdo, bool setUpHere, bool revisionMoved)
        => !sameZdo || (!setUpHere && revisionMoved);

    internal static bool SetUpHolds(bool setUp, bool owner) => setUp && owner;

    internal static bool StopsWhileHidden(bool running, bool looping, bool neverRestored,
        bool plainStop, bool driven, bool stillShows, bool rewarmSupported)
        => running && plainStop && !driven && !stillShows
            && (neverRestored || (looping && rewarmSupported));

    internal static bool Rewarms(bool moving, bool localSpace,
        bool distanceEmission, bool hitSwitchesOff, bool driving)
        => !driving && (!moving || (localSpace && !distanceEmission && !hitSwitchesOff));

    internal static bool HitSwitchesOff(bool stopEmittersOnHit,
        bool staysStatic, bool staysDynamic, bool attaches)
        => stopEmittersOnHit && (staysStatic || staysDynamic || attaches);

    /// <summary>
    /// Non-positive, NaN or infinite age gives 0, and speed above 1 is capped so it never shortens
    /// the cycle. Example: delay 0, lifetime 2 and speed 0.5 give a cycle of 4; with duration 5 and
    /// age 12, 12 exceeds 9, so the result is 4 + 8 % 5 = 7. Without a usable duration the age is
    /// capped at one cycle.
    /// </summary>
    internal static float WarmTime(float age, float startDelay,
        float lifetime, float duration, float speed)
    {
        if (!(age > 0f) || float.IsInfinity(age)) return 0f;
        float delay = Positive(startDelay);
        float life = Positive(lifetime);
        float pace = Math.Min(1f, speed > 0f ? speed : 1f);
        float cycle = (delay + life) / pace;
        if (!(duration > 0f) || float.IsInfinity(duration)) return Math.Min(age, cycle);
        return age <= cycle + duration ? age : cycle + (age - cycle) % duration;
    }

    private static float Positive(float value)
        => value > 0f && !float.IsInfinity(value) ? value : 0f;

    internal static bool Replays(bool active, bool playing) => active && !playing;
}
