/*
 * Groups lightning fracture balls by shooter and frame, treating each group as one shot. After a
 * short delay it links random pairs of the surviving balls with arcs, and each arc damages enemies
 * along its segment. Shots is shared static state: the first ball registered under a key starts
 * one FormWeb coroutine on the plugin, and that coroutine removes the key when it runs. Each shot
 * keeps its own hit-cooldown map, so a target struck by one link is skipped by the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using StaffsOfFracturing.Configuration;
using StaffsOfFracturing.Utilities;
using StaffsOfFracturing.VFX;
using UnityEngine;

namespace StaffsOfFracturing.Lightning
{
    internal static class LightningWebCoordinator
    {
        /// <summary>
        /// This caps the arcs per shot. Six live balls give 15 candidate pairs, so the cap only
        /// matters for larger shots.
        /// </summary>
        private const int MaximumLinksPerShot = 24;
        private const float FormationDelay = 0.13f;
        private const float SegmentRadius = 0.30f;

        private static readonly Dictionary<ShotKey, List<LightningBallBehaviour>> Shots =
            new Dictionary<ShotKey, List<LightningBallBehaviour>>();
        /// <summary>
        /// This buffer is reused for every segment; DamageSegment clears each slot after reading it
        /// so that no Character reference stays in the static array.
        /// </summary>
        private static readonly Character[] SegmentTargets = new Character[64];

        /// <summary>
        /// Balls from the same owner that register in the same frame share one key. The first such
        /// ball creates the list and starts FormWeb, and later balls only add themselves. A ball
        /// with no owner, or registered while the plugin instance is missing, is ignored.
        /// </summary>
        internal static void Register(LightningBallBehaviour ball)
        {
            if (!ball || !ball.ShotOwner || !Plugin.StaffsOfFracturingPlugin.Instance) return;
            ShotKey key = new ShotKey(ball.ShotOwner.GetZDOID(), Time.frameCount);
            List<LightningBallBehaviour> balls;
            if (!Shots.TryGetValue(key, out balls))
            {
                balls = new List<LightningBallBehaviour>(12);
                Shots.Add(key, balls);
                Plugin.StaffsOfFracturingPlugin.Instance.StartCoroutine(FormWeb(key));
            }

            balls.Add(ball);
        }

        /// <summary>
        /// The key is removed before any linking, so balls registering after this point start a new
        /// shot. Balls that died or stopped being live during the delay are dropped, and fewer than
        /// two live balls means there is no web. The nested loops visit each unordered pair once;
        /// for example, 4 balls give pairs (0,1), (0,2), (0,3), (1,2), (1,3) and (2,3).
        /// </summary>
        private static IEnumerator FormWeb(ShotKey key)
        {
            yield return new WaitForSeconds(FormationDelay);
            List<LightningBallBehaviour> raw;
            if (!Shots.TryGetValue(key, out raw)) yield break;
            Shots.Remove(key);
            List<LightningBallBehaviour> live = new List<LightningBallBehaviour>(raw.Count);
            foreach (LightningBallBehaviour ball in raw)
                if (ball && ball.IsLive) live.Add(ball);
            if (live.Count < 2) yield break;

            // The owner and the quality are both taken from the first live ball.
            Character owner = live[0].ShotOwner;
            int quality = live[0].ShotQuality;
            Dictionary<Character, float> hitCooldown = new Dictionary<Character, float>();
            int links = 0;
            float maximumLinkLength = ModConfig.ChainRange.Value * 1.5f;
            for (int i = 0; i < live.Count - 1 && links < MaximumLinksPerShot; ++i)
            for (int j = i + 1; j < live.Count && links < MaximumLinksPerShot; ++j)
            {
                LightningBallBehaviour first = live[i], second = live[j];
                if (!first || !second || !first.IsLive || !second.IsLive) continue;
                Vector3 start = first.transform.position, end = second.transform.position;
                // The squared lengths are compared to avoid a square root: at the default range of
                // 8, a pair 13 m apart fails because 169 > 144. A pair within range then survives
                // only when Random.value does not exceed BallChainChance.
                if ((end - start).sqrMagnitude > maximumLinkLength * maximumLinkLength ||
                    UnityEngine.Random.value > ModConfig.BallChainChance.Value) continue;
                ++links;
                VfxFactory.SpawnLightningArc(start, end);
                DamageSegment(owner, quality, start, end, hitCooldown);
            }
        }

        /// <summary>
        /// All links of one FormWeb call run in the same frame, so Time.time is identical for each
        /// of them and now − previous is 0, which is always below the cooldown's minimum of 0.1.
        /// Within a shot, therefore, each enemy takes web damage from the first link that finds it
        /// and is skipped by every later link. A web damage setting of 0 or less skips the search
        /// entirely.
        /// </summary>
        private static void DamageSegment(Character owner, int quality, Vector3 start, Vector3 end,
            Dictionary<Character, float> cooldowns)
        {
            if (!owner || ModConfig.LightningWebDamage.Value <= 0f) return;
            int count = DamageUtility.FindEnemiesAlongSegment(
                owner, start, end, SegmentRadius, SegmentTargets);
            float now = Time.time;
            for (int i = 0; i < count; ++i)
            {
                Character target = SegmentTargets[i];
                SegmentTargets[i] = null;
                if (!target || cooldowns.TryGetValue(target, out float previous) &&
                    now - previous < ModConfig.LightningWebHitCooldown.Value) continue;
                cooldowns[target] = now;
                Vector3 hitPoint = target.GetCenterPoint();
                HitData.DamageTypes damage = new HitData.DamageTypes
                {
                    m_lightning = DamageUtility.ScaleForQuality(
                        ModConfig.LightningWebDamage.Value, quality)
                };
                DamageUtility.DealDamage(owner, target, hitPoint, end - start, damage, Skills.SkillType.ElementalMagic);
            }
        }

        /// <summary>
        /// Identifies a shot by the owner's ZDOID and the frame number. Two balls fired by the same
        /// owner in different frames get different keys and form separate webs.
        /// </summary>
        private readonly struct ShotKey : IEquatable<ShotKey>
        {
            private readonly ZDOID owner;
            private readonly int frame;

            internal ShotKey(ZDOID owner, int frame)
            {
                this.owner = owner;
                this.frame = frame;
            }

            public bool Equals(ShotKey other)
            {
                return owner.Equals(other.owner) && frame == other.frame;
            }

            public override bool Equals(object obj)
            {
                return obj is ShotKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return owner.GetHashCode() * 397 ^ frame;
            }
        }
    }
}
