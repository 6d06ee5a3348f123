/*
 * Checks that a player's reported position is near the server's physics sphere, scaling the
 * tolerance with speed through ContactRules. Any missing component or non-finite vector fails the
 * check.
 */
namespace CyvoLio.ExtendedCore;
using Obstacles;
using Player;
using UnityEngine;
/// <summary>Speed-scaled stateless projectile validation.</summary>
public static class CoreContact
{
    static bool Finite(Vector3 value)=>float.IsFinite(value.x)&&float.IsFinite(value.y)&&float.IsFinite(value.z);
    public static bool Validate(PlayerData player,Vector3 reportedPosition,Vector3 reportedVelocity)
    {
        if(!player||!player.controller||!player.controller.sphereRigidbody||!Finite(reportedPosition)||!Finite(reportedVelocity))return false;var body=player.controller.sphereRigidbody;if(!Finite(body.position)||!Finite(body.velocity))return false;
        // The speed used is the larger of the body's own speed and the reported speed, with the
        // reported speed capped at 160.
        float speed=Mathf.Max(body.velocity.magnitude,Mathf.Min(160,reportedVelocity.magnitude));
        return ContactRules.Plausible((body.position-reportedPosition).sqrMagnitude,speed);
    }
}
