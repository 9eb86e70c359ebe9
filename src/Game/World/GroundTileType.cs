/*
 * Ground tile shapes named by which sides connect. The sixteen shapes have explicit values 0 to 15
 * and None is -1, so reordering members keeps their numbers.
 */
using DG.Tweening;
using Pathfinding.RVO.Sampled;
using System;
using UnityEngine;

namespace Princess.Game.World
{
    public enum GroundTileType
    {
        None        = -1,
	    EndW        = 0,
	    EndE        = 1,
	    EndN        = 2,
	    EndS        = 3,
	    CornerNW    = 4,
	    CornerSW    = 5,
	    CornerSE    = 6,
	    Single      = 7,
	    TeeW        = 8,
	    TeeS        = 9,
	    TeeN        = 10,
	    CornerNE    = 11,
	    StraightNS  = 12,
	    StraightEW  = 13,
	    Cross       = 14,
	    TeeE        = 15
    }
}
