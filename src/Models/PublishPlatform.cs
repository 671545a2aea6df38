/*
 * Publishing platform enum, whose only member, Official, is also its default (zero) value.
 */
namespace PrintSetup.Models
{
    /// <summary>
    /// 发行平台
    /// </summary>
    public enum PublishPlatform
    {
        Official
    }

    public enum PublishPlatformTypes
    {
    }

    public enum PublishPlatformSubTypes
    {
    }
}
