/*
 * Lets an obstacle be relocated without rotation controls by giving it a private copy of its
 * description with rotationType NONE.
 */
using Game;
using Menus;
using Obstacles;
using Player;
using UnityEngine;

namespace LanleVo.RaceWorkshop
{
    public sealed class RelocatePlacementControls : MonoBehaviour
    {
        Obstacle tool;
        ObstacleDescription original, copy;
        internal void Init(Obstacle value)
        {
            tool = value;
            original = tool.description;
            copy = Instantiate(original);
            copy.rotationType = ObstacleRotationType.NONE;
            tool.description = copy;
        }
        void OnDestroy()
        {
            // Restores only while the copy is still assigned, so a description swapped in
            // elsewhere is kept.
            if (tool && tool.description == copy) tool.description = original;
            if (copy) Destroy(copy);
        }
    }
}
