/*
 * One language choice, pairing its region code with its display name.
 */
namespace PrintSetup.ViewModel
{
    public class ArchiveLanguage
    {
        public string Code { get; set; } // 语言 国家地区码
        public string Language { get; set; } // 语言名字
    }
}
