/*
 * Maps provider names to localized display names by case-insensitive substring match, and returns
 * the input unchanged when nothing matches.
 */
namespace MProcessClient.Services;

public static class IspTranslator
{
    private static readonly Dictionary<string, string> TranslationMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "China Mobile", "中国移动" },
        { "China Unicom", "中国联通" },
        { "China Telecom", "中国电信" },
        { "Chinanet", "中国电信" },
        { "CERNET", "教育网" },
        { "Google", "谷歌" },
        { "Cloudflare", "Cloudflare" },
        { "Microsoft", "微软" },
        { "Amazon", "亚马逊" },
        { "Alibaba", "阿里巴巴" },
        { "Tencent", "腾讯" }
    };

    public static string Translate(string isp)
    {
        if (string.IsNullOrEmpty(isp)) return isp;
        foreach (var item in TranslationMap)
        {
            // Null or empty input comes back as it is. When a name contains several keys,
            // whichever key the dictionary enumerates first wins.
            if (isp.Contains(item.Key, StringComparison.OrdinalIgnoreCase)) return item.Value;
        }
        return isp;
    }
}
