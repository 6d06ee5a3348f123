/*
 * Builds a four-armed revolving door inside a fixed four-wall enclosure and simulates its spin
 * from the cars that push it. Init creates collision solids and matching visuals. FixedUpdate then
 * runs while the owning workshop object is placed and not being moved. During a race, local racers
 * touching an arm transfer their tangential speed into the door's spin, and a fast-spinning arm
 * kicks them along. Each step ends by syncing the arm and wall solids to the current angle.
 */
using Game;
using Player;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
namespace LanleVo.RaceWorkshop
{
    public sealed class WorkshopRevolvingDoor : MonoBehaviour
    {
        readonly WorkshopSolid[] arms = new WorkshopSolid[4];
        readonly Transform[] visuals = new Transform[4];
        readonly WorkshopSolid[] walls = new WorkshopSolid[4];
        /// <summary>
        /// Time.time of the last kick per player index, so each racer is kicked at most once every
        /// 0.45 seconds.
        /// </summary>
        readonly Dictionary<int, float> lastLaunch = new Dictionary<int, float>();
        WorkshopObject owner;
        /// <summary>
        /// angle is the arm rotation in degrees within [0, 360); spin is its angular speed in
        /// degrees per second, clamped to ±900.
        /// </summary>
        float angle, spin;
        internal void Init(WorkshopObject item)
        {
            owner = item;
            GameObject hub = WorkshopVisual.Shape(PrimitiveType.Cylinder, "Revolving door hub", new Color(0.28f, 0.32f, 0.38f), new Vector3(.55f, 1.6f, .55f));
            hub.transform.SetParent(transform, false);
            hub.transform.localPosition = Vector3.up * 1.6f;
            for (int index = 0; index < 4; index++)
            {
                arms[index] = WorkshopSolid.Create("Revolving door arm " + index, new Vector3(3.3f, 2.7f, .28f));
                GameObject visual = WorkshopVisual.Shape(PrimitiveType.Cube, "Door arm", new Color(.3f, .8f, .9f), new Vector3(3.3f, 2.7f, .28f));
                visual.transform.SetParent(transform, false);
                visuals[index] = visual.transform;
            }
            // Wall indices 0 and 1 sit at x = -3.55 and 2 and 3 at x = 3.55; even indices sit at z
            // = -1.9 and odd ones at z = 1.9, matching the positions FixedUpdate syncs.
            for (int index = 0; index < 4; index++)
            {
                float side = index < 2 ? -3.55f : 3.55f;
                float depth = index % 2 == 0 ? -1.9f : 1.9f;
                walls[index] = WorkshopSolid.Create("Revolving door enclosure " + index, new Vector3(.28f, 3.3f, 3.8f));
                GameObject wall = WorkshopVisual.Shape(PrimitiveType.Cube, "Enclosure wall", new Color(.22f, .34f, .4f), new Vector3(.28f, 3.3f, 3.8f));
                wall.transform.SetParent(transform, false);
                wall.transform.localPosition = new Vector3(side, 1.65f, depth);
            }
        }
        void FixedUpdate()
        {
            WorkshopPlugin plugin = WorkshopPlugin.Instance;
            // Solids are disabled while the object is unplaced, being placed or reserved by the
            // relocate tool.
            bool solid = plugin && owner && owner.Placed && !owner.obstacle.IsCurrentlyBeingPlaced && !plugin.Relocate.Reserved(owner.obstacle);
            if (solid && plugin.Racing)
            {
                foreach (PlayerData racer in GameManager.Players)
                {
                    if (!racer || !racer.IsOwner || !racer.controller || racer.isDead.Value) continue;
                    Rigidbody body = racer.controller.sphereRigidbody;
                    if (!body) continue;
                    Vector3 local = transform.InverseTransformPoint(body.position);
                    float radius = new Vector2(local.x, local.z).magnitude;
                    // Only bodies inside the arm annulus (radius 0.65 to 3.9) and between heights
                    // -0.5 and 3.5 in local space can touch an arm.
                    if (radius < .65f || radius > 3.9f || local.y < -.5f || local.y > 3.5f) continue;
                    float contact = Mathf.Atan2(local.z, local.x) * Mathf.Rad2Deg;
                    // Snaps the contact angle to the nearest arm: with contact 100° and angle 20°,
                    // (80 / 90) rounds to 1, giving the arm at 110°.
                    float perpendicularArm = Mathf.Round((contact - angle) / 90f) * 90f + angle;
                    // The angular gap is turned into an arc length; 10° at radius 2 is about 0.35,
                    // compared with the car sphere radius plus 0.45.
                    if (Mathf.Abs(Mathf.DeltaAngle(contact, perpendicularArm)) * Mathf.Deg2Rad * radius > racer.controller.SphereRadius + .45f) continue;
                    Vector3 outward = new Vector3(local.x, 0, local.z).normalized;
                    Vector3 tangent = transform.TransformDirection(new Vector3(-outward.z, 0, outward.x));
                    float carrier = Vector3.Dot(body.velocity, tangent);
                    // The arm's surface speed at that radius: 180°/s at radius 3 gives about 9.4.
                    float wall = spin * Mathf.Deg2Rad * radius;
                    float friction = carrier - wall;
                    // A racer moving faster or slower than the arm drags the spin toward its own
                    // speed, weighted more at larger radius.
                    if (Mathf.Abs(friction) > .15f) spin = Mathf.Clamp(spin + friction * radius * 1.25f, -900, 900);
                    float now = Time.time;
                    int racerId = racer.playerIndex.Value;
                    if (Mathf.Abs(wall) <= 7) continue;
                    if (lastLaunch.TryGetValue(racerId, out float armed) && now - armed <= .45f) continue;
                    float direction = Mathf.Sign(spin);
                    // Kicks start above a surface speed of 7: at 9.4 the impulse is (9.4 - 7) *
                    // 0.32 ≈ 0.77, with 0.12 of that added upward, capped at 13.
                    float impulse = Mathf.Clamp((Mathf.Abs(wall) - 7) * .32f, 0, 13);
                    // Racers already moving with the spin at 65% or more of the arm's speed get no
                    // kick.
                    if (Vector3.Dot(body.velocity, tangent * direction) >= Mathf.Abs(wall) * .65f) continue;
                    body.velocity += tangent * direction * impulse + Vector3.up * (impulse * .12f); lastLaunch[racerId] = now;
                }
                angle = Mathf.Repeat(angle + spin * Time.fixedDeltaTime, 360);
                // Spin decays toward zero by 12°/s each second, and only while racing; otherwise
                // the door holds its angle.
                spin = Mathf.MoveTowards(spin, 0, 12 * Time.fixedDeltaTime);
            }
            for (int index = 0; index < 4; index++)
            {
                float armAngle = (angle + index * 90) * Mathf.Deg2Rad;
                Vector3 localPosition = new Vector3(Mathf.Cos(armAngle) * 1.65f, 1.5f, Mathf.Sin(armAngle) * 1.65f);
                // Rotating by -angle aligns each arm's long local x axis with its radial direction
                // (cos, 0, sin).
                Quaternion localRotation = Quaternion.Euler(0, -angle - index * 90, 0);
                if (visuals[index]) { visuals[index].localPosition = localPosition; visuals[index].localRotation = localRotation; }
                // Solids are synced every step, even outside a race, so collision follows the
                // drawn arms and turns off when the object is not solid.
                arms[index].Sync(transform.TransformPoint(localPosition), transform.rotation * localRotation, solid);
            }
            for (int index = 0; index < 4; index++)
            {
                float side = index < 2 ? -3.55f : 3.55f;
                float depth = index % 2 == 0 ? -1.9f : 1.9f;
                walls[index].Sync(transform.TransformPoint(new Vector3(side, 1.65f, depth)), transform.rotation, solid);
            }
        }
        void OnDestroy()
        {
            foreach (WorkshopSolid arm in arms) arm?.Dispose();
            foreach (WorkshopSolid wall in walls) wall?.Dispose();
        }
    }
}
