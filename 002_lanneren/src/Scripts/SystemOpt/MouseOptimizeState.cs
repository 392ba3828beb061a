/*
 * Holds four private mouse settings: a precision flag, a curve profile, a sensitivity and a flag
 * named _hasSensitivity. Each is read by a static getter whose address the static constructor
 * stores in a one-slot nint table. Each getter takes the instance as an explicit argument, so a
 * call through its slot needs a non-null MouseOptimizeState.
 */
namespace lanneren.Scripts.SystemOpt
{
    public sealed partial class MouseOptimizeState
    {
        private static readonly nint[] PrecisionProxyTable = new nint[1];

        private static readonly nint[] CurveProxyTable = new nint[1];

        private static readonly nint[] SensitivityProxyTable = new nint[1];

        private static readonly nint[] HasSensitivityProxyTable = new nint[1];

        private static readonly nint[] ObjectProxyTable = new nint[1];

        /// <summary>
        /// Reads the private field of the passed instance; a null argument throws
        /// NullReferenceException.
        /// </summary>
        private static bool GetPrecisionEnabled(MouseOptimizeState a) => a._precisionEnabled;
        static MouseOptimizeState()
        {
            InitObjectProxy();
            InitHasSensitivityProxy();
            InitSensitivityProxy();
            InitCurveProxy();
            InitPrecisionProxy();
        }

        private static unsafe void InitPrecisionProxy()
        {
            PrecisionProxyTable[0] = (nint)(delegate*<MouseOptimizeState, bool>)&GetPrecisionEnabled;
        }

        private static MouseCurveProfile GetCurveProfile(MouseOptimizeState a) => a._curveProfile;

        private static unsafe void InitCurveProxy()
        {
            CurveProxyTable[0] = (nint)(delegate*<MouseOptimizeState, MouseCurveProfile>)&GetCurveProfile;
        }

        private static int GetSensitivity(MouseOptimizeState a) => a._sensitivity;

        private static unsafe void InitSensitivityProxy()
        {
            SensitivityProxyTable[0] = (nint)(delegate*<MouseOptimizeState, int>)&GetSensitivity;
        }

        private static bool GetHasSensitivity(MouseOptimizeState a) => a._hasSensitivity;

        private static unsafe void InitHasSensitivityProxy()
        {
            HasSensitivityProxyTable[0] = (nint)(delegate*<MouseOptimizeState, bool>)&GetHasSensitivity;
        }

        private static unsafe void InitObjectProxy()
        {
            // The slot is typed delegate*<object, void>, so it must be cast back with exactly that
            // signature before calling.
            ObjectProxyTable[0] = (nint)(delegate*<object, void>)&NoOp;
        }

        /// <summary>
        /// Without an assignment, a new instance holds false, the default MouseCurveProfile, 0 and
        /// false in these four fields.
        /// </summary>
        private bool _precisionEnabled;

        private MouseCurveProfile _curveProfile;

        private int _sensitivity;

        private bool _hasSensitivity;
    }
}
