namespace lanneren.Models
{
    /// <summary>
    /// Holds one licence record. Every field is a plain string, including the generation date, so
    /// nothing here parses or checks its format.
    /// </summary>
    public partial class LicenseDataPLL
    {
        /// <summary>
        /// 许可证ID
        /// </summary>
        private string _licenseId;

        /// <summary>
        /// 许可证类型
        /// </summary>
        private string _licenseType;

        /// <summary>
        /// 机器码
        /// </summary>
        private string _machineCode;

        /// <summary>
        /// 激活码
        /// </summary>
        private string _activationCode;

        /// <summary>
        /// 生成日期
        /// </summary>
        private string _generatedDate;
    }
}
