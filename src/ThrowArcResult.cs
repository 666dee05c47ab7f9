/*
 * Copying this struct copies only the Points reference, so copies share one list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HoloAmmo;

internal struct ThrowArcResult
{
    internal List<Vector3> Points;
    internal bool Hit;
    internal Vector3 Impact;
    internal Vector3 Normal;
    internal float Distance;
    internal Collider Collider;
}
