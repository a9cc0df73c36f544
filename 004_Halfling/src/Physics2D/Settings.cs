/*
 * Global solver tuning and tolerances kept as mutable static fields, plus the rules for combining
 * two materials' friction and restitution.
 */
namespace Halfling.Physics2D;

public static partial class Settings {
    // Tuning
    public static int VelocityIterations = 8;
    public static int PositionIterations = 3;
    /// <summary>
    /// Copied from VelocityIterations when the type initializes, so later changes to
    /// VelocityIterations do not carry over here.
    /// </summary>
    public static int TOIVelocityIterations = VelocityIterations;
    public static int TOIPositionIterations = MaxGJKIterations;
    public static int MaxSubSteps = 8;

    public static bool ContinuousPhysics = true;
    public static bool UseConvexHullPolygons = true;

    public static bool AllowSleep = true;
    public static float AABBExtension = 0.1f;
    public static float AABBMultiplier = 2.0f;

    // Tolerances
    public static float LinearSlop = 0.005f; // m
    /// <summary>
    /// Two degrees expressed in radians, about 0.0349.
    /// </summary>
    public static float AngularSlop = 2.0f / 180.0f * Mathx.Pi; // rad

    public static int MaxTOIContacts = 32;
    public static float VelocityThreshold = 1.0f; // m/s
    public static float MaxLinearCorrection = Baumgarte;
    public static float MaxAngularCorrection = 8.0f / 180.0f * Mathx.Pi; // rad
    public static float TimeToSleep = 0.5f; // s

    public static float LinearSleepTolerance = 0.01f; // m/s
    public static float AngularSleepTolerance = 2.0f / 180.0f * Mathx.Pi; // rad

    public static float MaxTranslation = 100.0f;
    /// <summary>
    /// Computed once at type initialization (100 squared gives 10000); reassigning MaxTranslation
    /// afterwards does not update it, so set both together.
    /// </summary>
    public static float MaxTranslationSquared = MaxTranslation * MaxTranslation;
    public static float MaxRotation = 5.0f * Mathx.Pi;
    public static float MaxRotationSquared = MaxRotation * MaxRotation;

    /// <summary>
    /// Recomputed on each read, so it follows LinearSlop: 0.005 yields 0.01.
    /// </summary>
    public static float PolygonRadius => 2.0f * LinearSlop;

    /// <summary>
    /// Geometric mean: 0.4 and 0.9 give 0.6, and zero on either side gives zero.
    /// </summary>
    public static float MixFriction(float friction1, float friction2) {
        return Mathx.Sqrt(friction1 * friction2);
    }

    /// <summary>
    /// Takes the larger value, so 0.2 against 0.8 gives 0.8.
    /// </summary>
    public static float MixRestitution(float restitution1, float restitution2) {
        return restitution1 > restitution2 ? restitution1 : restitution2;
    }
}
