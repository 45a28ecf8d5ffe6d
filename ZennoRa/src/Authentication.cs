/*
 * Integer codes for the result of a biometric authentication attempt and for the kind of biometry
 * in use, where zero means success or undefined.
 */
namespace ZennoRa
{
    internal class AuthenticationErrorCode
    {
        public const int Ok = 0;
        public const int TouchID_HardwareNotDetected = 1;
        public const int TouchID_HaveNoFingerprints = 2;
        public const int TouchID_OtherError = 10;
    }

    internal class AuthenticationBiometryType
    {
        public const int NotDefined = 0;
        public const int TouchId = 1;
        public const int FaceId = 2;
    }

}
