/*
 * Holds the tunable defaults for the sword: weapon and slash animation, scabbard and idle
 * placement for each facing, area damage, charge display and dash.
 */
using UnityEngine;
using Verse;

namespace Murasama;

/// <summary>
/// The constructor binds these properties to CompMurasamaAnimator, which RimWorld instantiates for
/// each thing whose def lists these properties.
/// </summary>
public class CompProperties_MurasamaAnimator : CompProperties
{
    public CompProperties_MurasamaAnimator()
    {
        compClass = typeof(CompMurasamaAnimator);
    }

    /// <summary>
    /// With these defaults the weapon animation runs 13 frames at 2 ticks each, giving a 26-tick
    /// cycle.
    /// </summary>
    public int weaponFrameCount = 13;

    public int weaponTicksPerFrame = 2;

    public string weaponTexPath = "Weapons/Murasama";

    public string glowTexPath = "Weapons/MurasamaGlow";

    public string weaponFinishTexPath = "Weapons/MurasamaFinish";

    /// <summary>
    /// The 7 slash frames at 2 ticks each exactly fill the 14-tick slashDurationTicks, so these
    /// three values need to change together to keep that match.
    /// </summary>
    public int slashFrameCount = 7;

    public int slashTicksPerFrame = 2;

    public int slashDurationTicks = 14;

    public string slashTexPath = "Weapons/MuraBreakerSlash";

    public float slashSize = 13.41f;

    public float slashForwardOffset = 3.41f;

    // left/right slash position
    public float slashSideOffset = 0.85f;

    public float slashRotationOffset = -90f;

    public string scabbardTexPath = "Weapons/MurasamaHeld";

    public string scabbardDraftedTexPath = "Weapons/MurasamaHeld2";

    public float scabbardSize = 1;

    public bool drawScabbard = true;

    // South
    public Vector2 scabbardOffsetSouth = new(0.0f, 0.149f);
    /// <summary>
    /// Each facing has its own offset, rotation, flip, taper and front flag; some of these are
    /// declared further down rather than beside the offset.
    /// </summary>
    public float scabbardRotSouth = -107.46f;
    public bool scabbardFlipSouth = true;

    // East
    public Vector2 scabbardOffsetEast = new(-0.388f, -0.09f);
    public float scabbardRotEast = 85.97f;

    // North
    public Vector2 scabbardOffsetNorth = new(0.06f, 0.0f);
    public float scabbardRotNorth = -268.66f;

    // West
    public Vector2 scabbardOffsetWest = new(0.149f, 0.09f);
    public float scabbardRotWest = 71.64f;

    public float scabbardTaperSouth = 0f;
    public float scabbardTaperEast = 0f;
    public float slashTaperX = 0f;

    public bool scabbardFlipEast = false;
    public bool scabbardFrontEast = true;
    public float scabbardTaperNorth = 0f;
    public bool scabbardFlipNorth = false;
    public bool scabbardFrontNorth = true;
    public float scabbardTaperWest = 0f;
    public bool scabbardFlipWest = false;
    public bool scabbardFrontWest = true;
    public bool scabbardFrontSouth;
    public float scabbardDraftedTaperSouth;
    public float scabbardDraftedTaperEast;
    public bool scabbardDraftedFlipEast;

    /// <summary>
    /// The drafted defaults equal the undrafted ones above, so the two placements only differ once
    /// they are tuned apart.
    /// </summary>
    public Vector2 scabbardDraftedOffsetSouth = new(0.0f, 0.149f);
    public float scabbardDraftedRotSouth = -107.46f;
    public bool scabbardDraftedFlipSouth = true;

    public Vector2 scabbardDraftedOffsetEast = new(-0.388f, -0.09f);
    public float scabbardDraftedRotEast = 85.97f;

    public Vector2 scabbardDraftedOffsetNorth = new(0.06f, 0.0f);
    public float scabbardDraftedRotNorth = -268.66f;

    public Vector2 scabbardDraftedOffsetWest = new(0.149f, 0.09f);
    public float scabbardDraftedRotWest = 71.64f;
    public float scabbardDraftedTaperNorth;
    public bool scabbardDraftedFlipNorth;

    public bool scabbardDraftedFrontEast = true;
    public bool scabbardDraftedFrontNorth = true;
    public bool scabbardDraftedFrontWest = true;
    public float scabbardDraftedTaperWest;
    public bool scabbardDraftedFlipWest;
    public bool scabbardDraftedFrontSouth;

    /// <summary>
    /// In the idle set, only west flips by default, and south and east are the facings marked
    /// front.
    /// </summary>
    public Vector2 idleOffsetSouth = new(0.269f, 0.478f);
    public float idleRotSouth = -218.51f;

    public Vector2 idleOffsetEast = new(0.716f, 0.478f);
    public float idleRotEast = -197.01f;

    public Vector2 idleOffsetNorth = new(-0.06f, 0.866f);
    public float idleRotNorth = 125.37f;

    public Vector2 idleOffsetWest = new(-0.657f, 0.567f);
    public float idleRotWest = 157.61f;

    public bool idleFlipWest = true;
    public float idleTaperSouth;
    public bool idleFlipSouth;
    public float idleTaperEast;
    public bool idleFlipEast;
    public float idleTaperNorth;
    public bool idleFlipNorth;
    public float idleTaperWest;
    public bool idleFrontNorth;
    public bool idleFrontWest;
    public bool idleFrontSouth = true;
    public bool idleFrontEast = true;

    /// <summary>
    /// Area damage is off by default; the other aoe fields only hold the values to use once it is
    /// enabled.
    /// </summary>
    public bool aoeEnabled;
    public float aoeSize = 3f;
    public float aoeArc = 360f;
    public float aoeDamageFactor = 0.5f;
    public float aoeScaleX = 1f;
    public float aoeScaleZ = 1f;
    public float aoeRotationOffset;
    public bool aoeHitBuildings = true;
    public bool aoeHitFriends = true;
    public bool aoeShowDebug;

    public float hudChargePerHit = 0.1f;
    public float hudChargeDecay = 0.002f;
    public float hudScale = 2f;
    public Vector2 hudOffset = new(-40f, -40f);
    public float hudMaxChargeDuration = 10f;
    public float mirrorDistortion = 0.012f;

    // Dash
    public float dashRange = 15f;
    public int dashDurationTicks = 15;
    public float dashChargeCost = 0.4f;
    public int dashImpactParticleCount = 25;
    public float dashImpactParticleSize = 1f;
    public float dashImpactParticleVelocity = 5f;
}
