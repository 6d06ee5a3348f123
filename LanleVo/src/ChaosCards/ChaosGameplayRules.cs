/*
 * Provides the chaos effect timer, per-player car stat profiles, and random helpers for rotating
 * player order and picking a new gravity factor.
 */
namespace LanleVo.ChaosCards;

using System;

internal enum ChaosKind { Stats, Swap, Gravity, Surface, AllSurfaces }

public sealed class ChaosClock {
    public const double Interval = 10.0;
    public bool Active { get; private set; }
    public double Next { get; private set; }
    public void Begin(double now) { Active = true; Next = now + Interval; }
    public void End() { Active = false; Next = 0.0; }
    /// <summary>
    /// The next deadline is counted from the time passed in, not from the old deadline. For
    /// example, Begin(0) sets Next to 10, and Tick(13) returns true and moves Next to 23. Each call
    /// fires at most once.
    /// </summary>
    public bool Tick(double now) {
        if(!Active || now < Next) return false;
        Next = now + Interval;
        return true;
    }
}

[Serializable]
public sealed class Profile {
    public int player; public int sourcePlayer = -1; public float acceleration = 1f, reverse = 1f, topSpeed = 1f, steering = 1f;
    /// <summary>
    /// Each multiplier is drawn uniformly from the same range that Valid accepts, and sourcePlayer
    /// starts equal to player.
    /// </summary>
    public static Profile Roll(int player, System.Random random) => new Profile{player=player, sourcePlayer=player,
        acceleration=Range(random,0.45f,2.2f), reverse=Range(random,0.65f,1.7f), topSpeed=Range(random,0.55f,1.9f), steering=Range(random,0.55f,1.8f)};
    static float Range(System.Random random,float min,float max)=>min+(float)random.NextDouble()*(max-min);
    public bool Valid() => Finite(acceleration,0.45f,2.2f) && Finite(reverse,0.65f,1.7f) && Finite(topSpeed,0.55f,1.9f) && Finite(steering,0.55f,1.8f);
    public static bool Finite(float x,float min,float max)=>!float.IsNaN(x) && !float.IsInfinity(x) && x>=min && x<=max;
}

public static class ChaosShuffle {
    public static int[] Permutation(int count,System.Random random) {
        int[] steps=new int[count];
        for(int i=0;i<count;i++)steps[i]=i;
        if(count > 1) {
            // A shift from 1 to count-1 rotates every index to a different slot. For count 3 with
            // shift 2 the result is [2,0,1]. A count of 0 or 1 returns the identity.
            int shift=random.Next(1, count);
            for(int i=0;i<count;i++)steps[i]=(i+shift)%count;
        }
        return steps;
    }
    public static float Gravity(System.Random random,float previous) {
        float[] choices={0.2f,0.45f,0.75f,1f,1.4f,1.9f};float next;
        // Redraws until the value differs from previous by exact float comparison. A previous
        // value not in the list is accepted on the first draw.
        do next=choices[random.Next(choices.Length)];while(next==previous);
        return next;
    }
}
