/*
 * Predicts a throw by stepping position and velocity under gravity at the physics fixed step,
 * recording each point into a reused list. It tests for collision only after about rayStep metres
 * of travel since the last test, using one straight cast from the last tested point. The first hit
 * ends the run with the hit point appended. Otherwise the run stops after MaxSteps or below y =
 * -50 and reports the last point with an upward normal. BuildRing makes the flattened ring that
 * ThrowArcRenderer draws around the impact.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HoloAmmo
{
    /// <summary>
    /// 抛物线模拟 + 射线命中检测 + 落点圆环生成。
    /// 抛物线预测代码公式:(pos += vel × step;  vel.y += gravity × step)
    ///   判撞策略:每累计 rayStep 米沿已走过的抛物线段做一次射线(或球面)检测。
    /// </summary>
    internal static class ThrowTrajectory
    {
        /// <summary>最大模拟步数</summary>
        private const int MaxSteps = 400;

        /// <summary>
        /// 模拟一次投掷抛物线 + 命中检测。
        /// origin: 飞行物起点
        /// dir: 投掷方向
        /// charge: 蓄力,限制在 0.6~1.0
        /// mask: 物理层 Raycast 掩码
        /// rayStep: 每隔多少米做一次命中检测(最小 0.05)
        /// hitRadius: 命中检测半径(>0.001 时用 SphereCast)
        /// buffer: 复用的点列表
        /// </summary>
        internal static ThrowArcResult Simulate(Vector3 origin, Vector3 dir, float charge,
            int mask, float rayStep, float hitRadius, List<Vector3> buffer)
        {
            var r = new ThrowArcResult();
            // The caller's list is cleared and becomes r.Points, so the result shares storage with
            // buffer and the next call using that list overwrites it.
            if (buffer == null) buffer = new List<Vector3>(64);
            else buffer.Clear();
            r.Points = buffer;

            // Example: a charge of 0.3 is raised to 0.6, giving 7.8 m/s; a charge of 1 gives 13
            // m/s along the normalized direction.
            float power = Mathf.Clamp(charge, ThrowPhysics.MinCharge, ThrowPhysics.MaxCharge);
            Vector3 vel = dir.normalized * (power * ThrowPhysics.SpeedPerCharge);
            Vector3 pos = origin;
            float step = ThrowPhysics.Step; // 使用物理固定步长
            float gravity = ThrowPhysics.Gravity;
            if (rayStep < 0.05f) rayStep = 0.05f;
            r.Points.Add(pos);
            Vector3 prev = pos;
            float acc = 0f;
            for (int i = 0; i < MaxSteps; i++)
            {
                // 下一步位置(含重力项)
                Vector3 nextPos = pos + vel * step + Vector3.up * (0.5f * gravity * step * step);
                acc += Vector3.Distance(pos, nextPos);

                // 每 rayStep 米(以及第一步)做一次检测
                if (acc >= rayStep || i == 0)
                {
                    // The cast runs from the last tested point straight to nextPos, so several
                    // steps of curve are approximated by one chord.
                    Vector3 segDir = nextPos - prev;
                    float segLen = segDir.magnitude;
                    if (segLen > 0.00001f)
                    {
                        RaycastHit hit;
                        // SphereCast:hitRadius>0.001f 时走球面检测,否则 Raycast 线射
                        bool didHit = hitRadius > 0.001f
                            ? Physics.SphereCast(prev, hitRadius, segDir / segLen, out hit, segLen, mask, QueryTriggerInteraction.Ignore)
                            : Physics.Raycast(prev, segDir / segLen, out hit, segLen, mask, QueryTriggerInteraction.Ignore);
                        if (didHit)
                        {
                            // The hit point is appended so the path ends on the surface. Distance
                            // is measured in a straight line from origin.
                            r.Points.Add(hit.point);
                            r.Hit = true;
                            r.Impact = hit.point;
                            r.Normal = hit.normal;
                            r.Distance = Vector3.Distance(origin, hit.point);
                            r.Collider = hit.collider;
                            return r;
                        }
                    }
                    // prev advances after every test, even when the segment was too short to cast.
                    prev = nextPos;
                    acc = 0f;
                }
                pos = nextPos;
                vel.y += gravity * step;
                r.Points.Add(pos);

                // Below y = -50 the throw is treated as falling forever and the loop stops early.
                if (pos.y < -50f) break;
            }
            r.Hit = false;
            r.Impact = pos;
            r.Normal = Vector3.up;
            r.Distance = Vector3.Distance(origin, pos);
            return r;
        }

        /// <summary>
        /// 在落点生成贴合表面方向的圆环。
        /// normal: 命中表面法线（Vector3.up 为平地）
        /// radius: 圆环半径
        /// yScale: 第二轴压扁系数
        /// </summary>
        internal static void BuildRing(List<Vector3> outPts, Vector3 center, Vector3 normal,
            float radius, float yScale, int segments = 28)
        {
            outPts.Clear();
            // 构造法线平面的基底
            Vector3 u = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            Vector3 t1 = Vector3.Cross(u, Vector3.forward);
            // When the normal is parallel to forward, the cross product vanishes, so right is used
            // instead.
            if (t1.sqrMagnitude < 0.0001f) t1 = Vector3.Cross(u, Vector3.right);
            t1.Normalize();
            // t1 and t2 are unit axes lying in the surface plane. On flat ground they are +X and
            // -Z, so the 0.62 squash applies along Z.
            Vector3 t2 = Vector3.Cross(u, t1).normalized;

            // 圆环中心沿法线偏 0.02m 防 Z 冲突
            Vector3 ringCenter = center + u * 0.02f;

            for (int i = 0; i <= segments; i++)
            {
                // segments + 1 points are produced and the last repeats the first, for example 13
                // points for 12 segments.
                float ang = (float)i / segments * Mathf.PI * 2f;
                outPts.Add(ringCenter + (t1 * Mathf.Cos(ang) + t2 * Mathf.Sin(ang) * yScale) * radius);
            }
        }
    }
}
