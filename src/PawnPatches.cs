/*
 * Harmony patches that make one named sword change the game's melee, equipment, command,
 * targeting, stat and damage code. A melee swing in slash mode plays a slash animation and a
 * sound; on a hit it adds charge, deals extra cut and burn damage to the target, and can sweep an
 * elliptical arc for more damage. The charge value is read through the HUD component's type rather
 * than an instance, so every wielder shares one meter. It scales movement speed, attack cooldown
 * and incoming damage, and it gates the drafted buttons. Dropping the sword removes the slash-mode
 * hediff, which those buttons need.
 */
using RimWorld;
using Verse;
using Verse.AI;
using Verse.Sound;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace Murasama
{
    // ==========================================
    // 【进攻伤害联动将】拦截近战攻击效果
    // ==========================================
    [HarmonyPatch(typeof(Verb_MeleeAttack))]
    [HarmonyPatch("TryCastShot")]
    public static class HarmonyPatch_MurasamaAttack
    {
        /// <summary>
        /// Runs after the game's melee cast; __result is the original return value, false on a
        /// miss, and the body branches on it.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Verb_MeleeAttack __instance, bool __result)
        {
            // 1. 获取装备物品
            Thing weapon = __instance.EquipmentSource;
            // Every other weapon leaves the vanilla attack unchanged; the sword is matched by
            // defName only.
            if (weapon == null || weapon.def.defName != "Murasama") return;

            Pawn attacker = __instance.CasterPawn;
            if (attacker == null)
            {
                Log.Warning("[Murasama] Postfix: attacker is null");
                return;
            }

            // ==========================================
            // ★ 【核心逻辑】至关重要的模式拦截
            // 检查当前是否处于展刃模式。如果不是，立即停止执行，不触发斩击动画。
            // ==========================================
            if (!CompAbilityEffect_MurasamaSlash.IsSlashModeActive(attacker))
            {
                // 如果没开展刃 ->不播动画
                return;
            }

            // 2. 获取动画组件
            var animator = weapon.TryGetComp<CompMurasamaAnimator>();
            // A missing animator comp stops everything below, including the extra damage and
            // charge, not just the animation.
            if (animator == null)
            {
                Log.Warning("[Murasama] Postfix: animator comp is null");
                return;
            }

            LocalTargetInfo target = __instance.CurrentTarget;
            if (!target.IsValid)
            {
                Log.Warning("[Murasama] Postfix: target is invalid");
                return;
            }

            Vector3 attackerPos = attacker.DrawPos;
            // A cell target is aimed at the cell's centre, since ToVector3Shifted offsets by half
            // a cell.
            Vector3 targetPos = target.HasThing ? target.Thing.DrawPos : target.Cell.ToVector3Shifted();
            Map map = attacker.Map;

            // 计算攻击朝向
            float aimAngleDeg = (targetPos - attackerPos).AngleFlat();
            // Horizontal facing for the animation; a target straight above or below the attacker
            // (equal x) counts as right, 1.
            int lookDir = targetPos.x >= attackerPos.x ? 1 : -1;

            // ★ 动画管理：正常触发斩击
            animator.TriggerSlash(aimAngleDeg, lookDir, 1f);

            // ==========================================
            // ★ 3. 核心战斗逻辑与音效选择：成功与滑空
            // ==========================================
            
            // --- A. 攻击落空 (空气斩击) ---
            if (!__result)
            {
                // A miss plays the swing sound at the attacker and returns, so it adds no charge
                // and deals no extra damage.
                PlaySound("Murasama_Swing", attacker.Position, attacker.Map);
                return;
            }

            // --- B. 攻击成功 (造成了真实命中) ---
            Thing victim = target.Thing;
            // Only a real hit gets past this point, so only hits add charge and deal bonus damage.
            if (victim == null)
            {
                Log.Warning("[Murasama] Postfix: victim is null");
                return;
            }
            
            // 播放击中音效 (区分有机/无机)
            PlaySound(IsInorganic(victim) ? "Murasama_HitInorganic" : "Murasama_HitOrganic", targetPos.ToIntVec3(), map);

            // 计充
            GameComponent_MurasamaHUD.AddCharge(animator.customHudChargePerHit, animator.customHudMaxChargeDuration);

            // AoE 伤害数值换算
            float slashDmg = 120f;
            float armorPen = 0.85f;
            float burnDmg = 40f;
            
            // ★ 直接通过 DefDatabase 获取 Ability 的 XML 定义
            AbilityDef  slashAbilityDef = DefDatabase<AbilityDef >.GetNamedSilentFail("Ability_MurasamaSlash");
            // Values come from the first CompProperties_AbilityMurasamaSlash on the ability def;
            // if the def or comp is missing, the defaults of 120 cut, 0.85 penetration and 40 burn
            // stay in force.
            if (slashAbilityDef != null && slashAbilityDef.comps != null)
            {
                foreach (var compProp in slashAbilityDef.comps)
                {
                    if (compProp is CompProperties_AbilityMurasamaSlash slashProps)
                    {
                        slashDmg = slashProps.slashDamage;
                        armorPen = slashProps.armorPenetration;
                        burnDmg = slashProps.burnDamage;
                        break;
                    }
                }
            }

            // This extra damage comes on top of the weapon's own hit. Burn is checked again
            // because the cut may already have destroyed the victim.
            if (!victim.Destroyed)
            {
                // ★ 主目标伤害：斩击
                victim.TakeDamage(new DamageInfo(DamageDefOf.Cut, slashDmg, armorPen, aimAngleDeg, attacker, null, weapon.def));
                
                // ★ 主目标伤害：灼烧
                if (!victim.Destroyed)
                {
                    victim.TakeDamage(new DamageInfo(DamageDefOf.Burn, burnDmg, 0f, aimAngleDeg, attacker, null, weapon.def));
                }
            }
            // ★ 终极粒子效果：调用自组件的方法，自动适配外观预设与滤镜色彩
            if (Current.ProgramState == ProgramState.Playing)
            {
                // Effect strength is the sum of both damages, 160 with the defaults. The
                // ProgramState check keeps effects to a running game.
                animator.EmitImpactEffects(map, targetPos, slashDmg + burnDmg, victim);
            }

            // ==========================================
            // ★ 4. 核心战斗神技：拟真 AoE 多体物理扇形判定伤害
            // ==========================================
            // ★ 动态检测外观预设开启狀況
            if (animator.customAoeEnabled)
            {
                // The sweep scales both damages by one factor: with factor 0.5 and defaults it
                // deals 60 cut and 20 burn to each thing caught.
                float aoeDmg = slashDmg * animator.customAoeDamageFactor;
                float aoeBurn = burnDmg * animator.customAoeDamageFactor;
                ApplyAoEDamage(attacker, weapon, aimAngleDeg, animator, aoeDmg, armorPen, aoeBurn, victim, map);
            }
        }

        /// <summary>
        /// Hits every pawn or allowed building inside a sector of an ellipse around the attacker,
        /// except the attacker and the primary victim, which took damage already. The sector's
        /// direction is the aim angle plus an offset. The ellipse's axes stay on the map's x and z.
        /// </summary>
        private static void ApplyAoEDamage(Pawn attacker, Thing weapon, float aimAngleDeg, CompMurasamaAnimator animator, 
            float slashDmg, float armorPen, float burnDmg, Thing primaryVictim, Map map)
        {
            float multiplier = animator.customAoeSize;
            float arcWidth = animator.customAoeArc;
            float rotOffset = animator.customAoeRotationOffset;
            float sX = animator.customAoeScaleX;
            float sZ = animator.customAoeScaleZ;
            // ★ 物理外接圆半径：保证大幅 ScaleX 也能正确扫描到边缘敌人
            float queryRadius = Mathf.Max(sX, sZ) * multiplier;

            // The search radius is the larger ellipse axis times the size, plus 2 cells of margin;
            // for example sX 2, sZ 1, size 1.5 gives radius 3 and a search of 5. Distinct means a
            // thing on several cells is visited once.
            foreach (Thing t in GenRadial.RadialDistinctThingsAround(attacker.Position, map, queryRadius + 2.0f, true))
            {
                // 防止波及自己及主目标（主目标已经受刃气直接造成属性伤害）
                if (t == attacker || t == primaryVictim) continue;
                // Things without hit points are skipped unless they are pawns.
                if (!t.def.useHitPoints && !(t is Pawn)) continue;

                // Only pawns and buildings can be hit, and buildings only when
                // customAoeHitBuildings is on.
                bool isPawn = t is Pawn;
                bool isBuilding = t is Building;

                // 对象是否可以被刀气波及
                if ((isPawn || isBuilding) && (!isBuilding || animator.customAoeHitBuildings))
                {
                    if (isPawn && !animator.customAoeHitFriends)
                    {
                        Pawn p = (Pawn)t;
                        // With friendly fire off, only pawns of the attacker's own non-null
                        // faction are spared; pawns without a faction are still hit.
                        if (p.Faction != null && p.Faction == attacker.Faction) continue;
                    }

                    Vector3 deltaVec = t.DrawPos - attacker.DrawPos;
                    float angleToTarget = deltaVec.AngleFlat();
                    // The rotation offset turns the sector but not the ellipse.
                    float finalAimAngle = aimAngleDeg + rotOffset;

                    // 1. 先判定外接圆角度是否合格 (粗筛，优化性能)
                    // 如果传入 360 度，或者目标点在扇形角度内，才往下算
                    if (arcWidth >= 360f || IsAngleInsideArc(angleToTarget, finalAimAngle, arcWidth))
                    {
                        // 2. 核心：椭圆距离判定
                        float dx = deltaVec.x;
                        float dz = deltaVec.z;

                        // 缩放反算系数
                        float localX = dx / (Mathf.Max(sX, 0.01f) * multiplier);
                        float localZ = dz / (Mathf.Max(sZ, 0.01f) * multiplier);

                        // ★ 1.01f重叠容差，向显示形状对齐
                        if ((localX * localX + localZ * localZ) <= 1.01f)
                        {
                            // 在扇形内，施加物理伤害 (只施加一次总属性伤害)
                            if (!t.Destroyed)
                            {
                                // Damage direction is the bearing from the attacker to this thing,
                                // not the main aim.
                                t.TakeDamage(new DamageInfo(DamageDefOf.Cut, slashDmg, armorPen, angleToTarget, attacker, null, weapon.def));
                                
                                if (!t.Destroyed)
                                {
                                    t.TakeDamage(new DamageInfo(DamageDefOf.Burn, burnDmg, 0f, angleToTarget, attacker, null, weapon.def));
                                }
                            }

                            // ★ 注入【攻击音效】
                            // 根据体型播放。如果是建筑物则也播放无机物。
                            PlaySound(IsInorganic(t) ? "Murasama_HitInorganic" : "Murasama_HitOrganic", t.Position, map);

                            // ★ 触发扇形内所有被命中的目标的粒子喷溅
                            if (Current.ProgramState == ProgramState.Playing)
                            {
                                // Each thing caught gets its own sound and effects.
                                animator.EmitImpactEffects(map, t.DrawPos, slashDmg + burnDmg, t);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// DeltaAngle gives the shortest signed gap and wraps across 0/360. For example, angle 350
        /// against centre 10 gives a gap of 20, inside a 60° arc whose half-width is 30.
        /// </summary>
        private static bool IsAngleInsideArc(float angle, float centerAngle, float arcWidth)
        {
            float angleDiff = Mathf.Abs(Mathf.DeltaAngle(angle, centerAngle));
            return angleDiff <= arcWidth / 2f;
        }

        /// <summary>
        /// A missing sound def logs a warning on every call. A null map returns quietly. The sound
        /// plays once at the cell with no maintenance.
        /// </summary>
        private static void PlaySound(string defName, IntVec3 pos, Map map)
        {
            // 1. 获取音效定义 (如果找不到会打出一行 Warning 提示你检查 XML 文件)
            SoundDef soundDef = DefDatabase<SoundDef>.GetNamedSilentFail(defName);
            if (soundDef == null)
            {
                Log.Warning($"[Murasama] SoundDef not found: {defName}");
                return;
            }
            
            // 2. 检查地图
            if (map == null) return;
            
            SoundInfo soundInfo = SoundInfo.InMap(new TargetInfo(pos, map, false), MaintenanceType.None);
            
            // 3. 播放音效
            soundDef.PlayOneShot(soundInfo);
        }

        private static bool IsInorganic(Thing thing)
        {
            if (thing is Pawn pawn)
            {
                // Mechanoids and non-flesh races count as inorganic. A pawn with null RaceProps
                // fails both tests and counts as organic. Every non-pawn thing is inorganic.
                return (pawn.RaceProps != null && pawn.RaceProps.IsMechanoid) || pawn.RaceProps?.IsFlesh == false;
            }
            // 建筑物、物体等默认属于无机物装甲
            return true;
        }
    }

    // ==========================================
    // 【气势归零将】卸下刃装备立刻吊销技能
    // ==========================================
    [HarmonyPatch(typeof(Pawn_EquipmentTracker))]
    [HarmonyPatch("TryDropEquipment")]
    public static class HarmonyPatch_MurasamaUnequip
    {
        /// <summary>
        /// The prefix runs before the drop, so slash mode is cleared while the pawn still holds the
        /// sword. Only the first hediff of that def is removed.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Pawn_EquipmentTracker __instance, ThingWithComps eq)
        {
            if (eq?.def.defName != "Murasama") return;
            
            Pawn pawn = __instance.pawn;
            if (pawn == null) return;

            HediffDef slashHediffDef = HediffDef.Named("Hediff_MurasamaSlashMode");
            Hediff slashHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(slashHediffDef);
            if (slashHediff != null)
            {
                pawn.health.RemoveHediff(slashHediff);
            }
        }
    }

    // ==========================================
    // 【全局技能面板生成将】在人物面板添加命令按钮
    // ==========================================
    [HarmonyPatch(typeof(Pawn))]
    [HarmonyPatch("GetGizmos")]
    public static class HarmonyPatch_MurasamaGizmos
    {
        /// <summary>
        /// The game's own gizmos are passed through first. The sword's four buttons follow, only
        /// for a drafted pawn whose primary weapon is the sword.
        /// </summary>
        [HarmonyPostfix]
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, Pawn __instance)
        {
            foreach (Gizmo g in __result)
            {
                yield return g;
            }

            if (!__instance.Drafted) yield break;

            var primary = __instance.equipment?.Primary;
            if (primary == null || primary.def.defName != "Murasama") yield break;

            // 1. 次元斩（需要满气势）
            var dimensionGizmo = new Command_Action
            {
                defaultLabel = "Murasama_DimensionSlash_Label".Translate(),
                defaultDesc = "Murasama_DimensionSlash_Desc".Translate(),
                icon = ContentFinder<Texture2D>.Get("Icon/Let's_Dance!", false),
                action = () => MurasamaDimensionSlashUtility.ExecuteDimensionSlash(__instance, primary)
            };

            // The checks run in order, so a disabled button shows only the first failing reason.
            // The special slash needs a nearly full meter, at least 0.99.
            if (GameComponent_MurasamaHUD.charge < 0.99f) dimensionGizmo.Disable("Murasama_NotEnoughCharge".Translate());
            else if (!CompAbilityEffect_MurasamaSlash.IsSlashModeActive(__instance)) dimensionGizmo.Disable("Murasama_SlashModeRequired".Translate());
            else if (MurasamaParryUtility.IsParrying(__instance)) dimensionGizmo.Disable("Murasama_CannotUseWhileParrying".Translate());

            yield return dimensionGizmo;

            // ★ 动态读取组件设定
            var animator = primary.TryGetComp<CompMurasamaAnimator>();
            // Without the animator comp the dash range falls back to 15 cells.
            float dashRange = animator != null ? animator.customDashRange : 15f;

            // 2. 冲刺
            var dashGizmo = new Command_MurasamaDash
            {
                pawn = __instance,
                range = dashRange, // 使用动态距离
                defaultLabel = "Murasama_ScarletDash_Label".Translate(),
                defaultDesc = "Murasama_ScarletDash_Desc".Translate(),
                icon = ContentFinder<Texture2D>.Get("Icon/Let's_Dance!", false),
                action = () =>
                {
                    // These static fields tell the targeter patch to draw the range ring. Both the
                    // confirm and the cancel callbacks clear them.
                    Command_MurasamaDash.isTargetingDash = true;
                    Command_MurasamaDash.targetingPawn = __instance;
                    Command_MurasamaDash.targetingRange = dashRange; // 使用动态距离

                    TargetingParameters parms = new TargetingParameters
                    {
                        canTargetLocations = true,
                        canTargetPawns = true,
                        canTargetBuildings = true,
                        validator = (TargetInfo t) =>
                        {
                            // A cell is valid if it is on the map, walkable and no farther than
                            // the dash range from the pawn's current position.
                            return t.Cell.InBounds(__instance.Map) && t.Cell.Walkable(__instance.Map) && t.Cell.DistanceTo(__instance.Position) <= dashRange;
                        }
                    };

                    Find.Targeter.BeginTargeting(parms, (target) =>
                    {
                        Command_MurasamaDash.isTargetingDash = false;
                        Command_MurasamaDash.targetingPawn = null;

                        // Charge is only spent when a target is confirmed and is clamped to 0–1.
                        // Cancelling costs nothing.
                        float chargeCost = animator != null ? animator.customDashChargeCost : 0.4f;
                        GameComponent_MurasamaHUD.charge = Mathf.Clamp01(GameComponent_MurasamaHUD.charge - chargeCost);

                        MurasamaDashUtility.StartDash(__instance, target.Cell);

                    }, null, () =>
                    {
                        Command_MurasamaDash.isTargetingDash = false;
                        Command_MurasamaDash.targetingPawn = null;
                    });
                }
            };

            if (!CompAbilityEffect_MurasamaSlash.IsSlashModeActive(__instance)) dashGizmo.Disable("Murasama_SlashModeRequired".Translate());
            else if (MurasamaParryUtility.IsParrying(__instance)) dashGizmo.Disable("Murasama_CannotUseWhileParrying".Translate());
            else
            {
                // The same cost rule as the confirm callback (comp value or 0.4). With cost 0.4
                // and charge 0.3 the button is disabled with the text "40".
                float chargeCost = animator != null ? animator.customDashChargeCost : 0.4f;
                if (GameComponent_MurasamaHUD.charge < chargeCost)
                    dashGizmo.Disable("Murasama_NotEnoughCharge_Needs".Translate((chargeCost * 100f).ToString("0")));
            }

            yield return dashGizmo;

            // 3. 反击
            var counterGizmo = new Command_Action
            {
                defaultLabel = "Murasama_Counterattack_Label".Translate(),

                defaultDesc = "Murasama_Counterattack_Desc".Translate(),
                icon = ContentFinder<Texture2D>.Get("Icon/Let's_Dance!", false),
                action = () =>
                {
                    // 当按钮被点击时，在本地执行一次扣除
                    float cost = 0.5f;
                    // The 0.5 cost is taken at the click, before the counter starts.
                    GameComponent_MurasamaHUD.charge = Mathf.Clamp01(GameComponent_MurasamaHUD.charge - cost);

                    // 触发实际的反击逻辑将
                    MurasamaCounterUtility.StartCounter(__instance);
                }
            };

            // This availability threshold repeats the 0.5 in the action; the two must change
            // together.
            float counterCost = 0.5f;
            if (!CompAbilityEffect_MurasamaSlash.IsSlashModeActive(__instance)) counterGizmo.Disable("Murasama_SlashModeRequired".Translate());
            else if (MurasamaParryUtility.IsParrying(__instance)) counterGizmo.Disable("Murasama_CannotUseWhileParrying".Translate());
            else if (GameComponent_MurasamaHUD.charge < counterCost)
                counterGizmo.Disable("Murasama_NotEnoughCharge_Needs".Translate((counterCost * 100).ToString("0")));

            yield return counterGizmo;

            // 4. 格挡姿态
            bool isPosture = MurasamaParryUtility.IsParrying(__instance);
            // The label shows the current parry state. The charge check only blocks turning parry
            // on, so an active stance can still be turned off at zero charge.
            var postureGizmo = new Command_Action
            {
                defaultLabel = isPosture ? "Murasama_Parry_Label_ON".Translate() : "Murasama_Parry_Label".Translate(),
                defaultDesc = "Murasama_Parry_Desc".Translate(),
                icon = ContentFinder<Texture2D>.Get("Icon/Let's_Dance!", false),
                action = () => MurasamaParryUtility.ToggleParry(__instance)
            };

            if (!CompAbilityEffect_MurasamaSlash.IsSlashModeActive(__instance)) postureGizmo.Disable("Murasama_SlashModeRequired".Translate());
            else if (GameComponent_MurasamaHUD.charge < 0.01f && !isPosture) postureGizmo.Disable("Murasama_NotEnoughCharge_Needs_AtLeast".Translate("1"));

            yield return postureGizmo;
        }
    }

    // ==========================================
    // ★ 自定义攻击指令类型 (供 HarmonyPatch_MurasamaGizmos 调用)
    // ==========================================
    public class Command_MurasamaDash : Command_Action
    {
        /// <summary>
        /// pawn must be set before the gizmo is hovered, because the mouseover draw reads its
        /// position.
        /// </summary>
        public Pawn pawn;   // 施放者
        public float range; // 动态攻击范围

        // 此方法保持不动，用于选中指令详情绘制
        public override void GizmoUpdateOnMouseover()
        {
            base.GizmoUpdateOnMouseover();
            // Draws the range ring only while the cursor is over the button. Once targeting
            // begins, the targeter patch draws it instead.
            GenDraw.DrawRadiusRing(pawn.Position, range);
        }

        // 静态字段，方便上下文传递
        public static bool isTargetingDash = false;
        /// <summary>
        /// Static, so only one dash targeting can be tracked at a time. The last pawn to start
        /// targeting wins.
        /// </summary>
        public static Pawn targetingPawn = null;
        public static float targetingRange = 0f;
    }

    // ==========================================
    // ★ 核心补丁：添加到原版 Targeter 绘制流程，实时绘制冲刺范围红环
    // ==========================================
    [HarmonyPatch(typeof(Targeter), "TargeterUpdate")]
    public static class HarmonyPatch_MurasamaDashTargeterUpdate
    {
        /// <summary>
        /// Runs each targeter update and redraws the ring every frame while the dash flag is set.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            if (Command_MurasamaDash.isTargetingDash && Command_MurasamaDash.targetingPawn != null)
            {
                // ★ 核心：在周围画出一个醒目的、固定的物理半径红环！
                GenDraw.DrawRadiusRing(Command_MurasamaDash.targetingPawn.Position, Command_MurasamaDash.targetingRange);
            }
        }
    }

    // ==========================================
    // 1. 属性继承：颅内转速 (移动速度 & 剑修速度将)
    // ==========================================
    [HarmonyPatch(typeof(StatWorker))]
    [HarmonyPatch("GetValueUnfinalized")]
    public static class HarmonyPatch_MurasamaStats
    {
        /// <summary>
        /// ___stat is the worker's private stat field injected by Harmony. The multipliers act on
        /// the unfinalized value, before the game's final adjustments.
        /// </summary>
        public static void Postfix(StatRequest req, StatDef ___stat, ref float __result)
        {
            if (___stat == null || req.Thing == null) return;

            // 将 [A]：处理移动速度将
            if (___stat == StatDefOf.MoveSpeed && req.Thing is Pawn pawn)
            {
                if (pawn.equipment?.Primary?.def.defName == "Murasama")
                {
                    // ★ 核心：格挡姿态时，移动速度封印

                    if (MurasamaParryUtility.IsParrying(pawn))
                    {
                        // The parry stance overrides every charge tier and cuts speed to a tenth.
                        __result *= 0.1f;
                    }
                    else
                    {
                        // 不同气势不同段位
                        float c = GameComponent_MurasamaHUD.charge;
                        // Tiers by shared charge: 1.0 gives ×2, 0.5 and up gives ×1.85, 0.2 and up
                        // gives ×1.7, any positive charge gives ×1.1, zero leaves speed unchanged.
                        // For example, charge 0.6 turns 4.6 into 8.51.
                        if (c >= 1.0f) __result *= 2.0f;
                        else if (c >= 0.5f) __result *= 1.85f;
                        else if (c >= 0.2f) __result *= 1.7f;
                        else if (c > 0f) __result *= 1.1f;
                    }
                }
            }

            // 将 [B]：处理近战冷却时间将
            if (___stat == StatDefOf.MeleeWeapon_CooldownMultiplier && req.Thing.def.defName == "Murasama")
            {
                // This stat is requested for the weapon itself, so the test is on req.Thing's def
                // rather than a pawn. A lower multiplier means a shorter cooldown and faster
                // attacks.
                float c = GameComponent_MurasamaHUD.charge;


                if (c >= 1.0f) __result *= 0.7f;
                else if (c >= 0.5f) __result *= 0.8f;
                else if (c > 0.19f) __result *= 0.9f;
                else if (c > 0f) __result *= 0.9f;
            }
        }
    }

    // ==========================================
    // 2. 三级气势防御将 (气势越高，受到的伤害越低)
    // ==========================================
    [HarmonyPatch(typeof(Pawn_HealthTracker))]
    [HarmonyPatch("PreApplyDamage")]
    public static class HarmonyPatch_MurasamaDamageReduction
    {
        /// <summary>
        /// Prefix on the holder's damage pre-check. It scales the DamageInfo before the original
        /// runs. Setting absorbed to false marks nothing as absorbed, and the original still runs.
        /// </summary>
        public static void Prefix(Pawn ___pawn, ref DamageInfo dinfo, out bool absorbed)
        {
            absorbed = false;
            if (___pawn?.equipment?.Primary?.def.defName == "Murasama")
            {
                float c = GameComponent_MurasamaHUD.charge;
                float reduction = 1.0f;

                if (c >= 1.0f)
                {
                    reduction = 0.75f;      // 气势越高，抵抗越强：75% 伤害
                }
                else if (c >= 0.5f)
                {
                    reduction = 0.85f;      // 85% 伤害
                }
                else if (c >= 0.2f)
                {
                    reduction = 0.9f;       // 90% 伤害
                }
                else if (c > 0f)
                {
                    reduction = 0.95f;      // 95% 伤害
                }
                // At zero charge the factor stays 1 and the amount is left untouched. Example:
                // charge 0.3 and 20 incoming gives 18.
                if (reduction < 1.0f)
                {
                    dinfo.SetAmount(dinfo.Amount * reduction);
                }
            }
        }
    }
}
