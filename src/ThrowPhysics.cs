/*
 * Holds the throw tuning constants and reads gravity and time step live from the Unity physics
 * settings.
 */
using UnityEngine;

namespace HoloAmmo
{
    /// <summary>
    /// 投掷物理常数。
    /// 初速度 = 方向 × Clamp(charge, 0.6, 1.0) × 13。
    /// 抛物线预测代码公式:(pos += vel × step;  vel.y += gravity × step)。
    /// </summary>
    internal static class ThrowPhysics
    {
        /// <summary>charge=1 时的初速度(m/s)。</summary>
        internal const float SpeedPerCharge = 13f;
        internal const float MinCharge = 0.6f;
        internal const float MaxCharge = 1f;
        internal const float ChargeTime = 0.7f;
        internal const float UpBias = 0.2f;
        /// <summary>
        /// Read on every access, so a changed project gravity changes the predicted path.
        /// </summary>
        internal static float Gravity => Physics.gravity.y;                      // Unity 物理层 g = -9.81
        internal static float Step => Time.fixedDeltaTime;                       // 通常 0.02
    }
}
