namespace lanneren.Scripts.SystemOpt
{
    /// <summary>The mouse settings as read: the curve profile, the pointer speed (1..20) and
    /// whether Enhanced pointer precision is on.</summary>
    public sealed partial class MouseOptimizeState
    {
        public MouseCurveProfile Profile { get => _curveProfile; init => _curveProfile = value; }

        public int Sensitivity { get => _sensitivity; init { _sensitivity = value; _hasSensitivity = true; } }

        public bool PrecisionOn { get => _precisionEnabled; init => _precisionEnabled = value; }

        private static void NoOp(object a) { }
    }
}
