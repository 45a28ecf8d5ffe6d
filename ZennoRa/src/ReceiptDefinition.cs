/*
 * Codes for document kinds. Each supported kind has an even code with a deprecated counterpart one
 * above it, and -1 marks an unsupported kind.
 */
namespace ZennoRa
{
    internal class ReceiptDefinition
    {
        public const int NotSupported = -1;
        public const int Receipt = 0;
        public const int DeprecatedReceipt = 1;
        public const int Mileage = 2;
        public const int DeprecatedMileage = 3;
        public const int Settlement = 4;
        public const int DeprecatedSettlement = 5;
        public const int PerDiem = 6;
        public const int DeprecatedPerDiem = 7;

    }
}
