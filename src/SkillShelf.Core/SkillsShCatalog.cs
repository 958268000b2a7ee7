/*
 * Reads skill listings from the skills.sh JSON API, or from an override base address, and turns
 * them into CatalogSkill records with display helpers. BrowseAsync and SearchAsync check their
 * arguments, build an API address and pass it to FetchAsync. FetchAsync caps the body at 2 MiB,
 * parses it and keeps well-formed, non-duplicate items up to a limit. CatalogSkill builds a GitHub
 * repository address and a skills.sh listing address only when Source and SkillId pass strict
 * segment patterns, and it formats install counts.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SkillShelf.Core;

/// <summary>A skill card described by the public skills.sh website.</summary>
public sealed record CatalogSkill(string Name,string Source,string SkillId,long Installs,bool IsTrending=false)
{
    /// <summary>
    /// A segment is 1 to 200 characters: a letter or digit first, then letters, digits, dots,
    /// underscores or hyphens, with the whole string anchored.
    /// </summary>
    static readonly Regex Segment=new(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,199}\z",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking);
    /// <summary>
    /// An owner is 1 to 39 letters, digits or hyphens, starting with a letter or digit.
    /// </summary>
    static readonly Regex GithubOwner=new(@"\A[A-Za-z0-9][A-Za-z0-9-]{0,38}\z",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking);
    static bool ValidSegment(string value)=>value!="." && value!=".." && Segment.IsMatch(value);
    /// <summary>
    /// A skill counts as supported only when a GitHub repository address can be built from its
    /// Source.
    /// </summary>
    public bool IsSupported=>RepositoryUrl!=null;
    public string? RepositoryUrl
    {
        get
        {
            var parts=Source.Split('/');
            if(parts.Length!=2 || !GithubOwner.IsMatch(parts[0]) || parts[1].Length>100 || !parts.All(ValidSegment))return null;
            return $"https://github.com/{parts[0]}/{parts[1]}";
        }
    }
    public string? ListingUrl
    {
        get
        {
            var parts=Source.Split('/');
            if(parts.Length is < 1 or > 2 || !parts.All(ValidSegment) || !ValidSegment(SkillId))return null;
            return "https://skills.sh/"+string.Join('/',parts.Append(SkillId).Select(Uri.EscapeDataString));
        }
    }
    public string InstallLabel
    {
        get
        {
            // Negative counts show as 0. Example: 1,500 gives "1.5K installs", 2,000,000 trending
            // gives "2M installs · 24h", and 999 gives "999 installs".
            var value=Math.Max(0,Installs); var suffix=IsTrending?" installs · 24h":" installs";
            return value>=1_000_000?(value/1_000_000.0).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"M"+suffix
                :value>=1_000?(value/1_000.0).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"K"+suffix
                :value.ToString(System.Globalization.CultureInfo.InvariantCulture)+suffix;
        }
    }
}

public sealed record CatalogPage(IReadOnlyList<CatalogSkill> Skills,bool HasMore);

/// <summary>Reads the bounded public skills.sh JSON on a user's request.</summary>
public sealed class SkillsShCatalog(HttpClient? client=null):ISkillsCatalog
{
    /// <summary>
    /// 2,097,152 bytes is 2 MiB, applied to both the declared and the actually read length.
    /// </summary>
    const int MaxResponseBytes=2_097_152;
    /// <summary>
    /// The shared client's 20-second timeout applies only when no client is passed in.
    /// </summary>
    static readonly HttpClient SharedClient=new(){Timeout=TimeSpan.FromSeconds(20)};
    readonly HttpClient client=client??SharedClient;
    /// <summary>
    /// SKILLSHELF_CATALOG replaces https://skills.sh in the API addresses when it is set; listings stay on skills.sh.
    /// </summary>
    static string Api=>Environment.GetEnvironmentVariable("SKILLSHELF_CATALOG")?.TrimEnd('/')??"https://skills.sh";

    public Task<CatalogPage> BrowseAsync(string view,int page,CancellationToken token)
    {
        if(page<0||page>10_000)throw new ArgumentOutOfRangeException(nameof(page));
        // Example: Trending page 3 gives {Api}/api/skills/trending/3 and marks every result as
        // trending.
        var endpoint=view switch{"Popular"=>"all-time","Trending"=>"trending",_=>throw new ArgumentException("Choose Popular or Trending.",nameof(view))};
        var url=$"{Api}/api/skills/{endpoint}/{page}";
        return FetchAsync(url,view=="Trending",200,token);
    }

    public Task<CatalogPage> SearchAsync(string query,CancellationToken token)
    {
        // The length is checked after trimming. The server is asked for 100 results and FetchAsync
        // also keeps at most 100.
        query=query.Trim();if(query.Length is <2 or >200)throw new ArgumentException("Enter between 2 and 200 characters to search.",nameof(query));
        return FetchAsync(Api+"/api/search?q="+Uri.EscapeDataString(query)+"&limit=100",false,100,token);
    }

    /// <remarks>
    /// Bounds the amount read before parsing.
    /// </remarks>
    async Task<CatalogPage> FetchAsync(string url,bool trending,int limit,CancellationToken token)
    {
        using var request=new HttpRequestMessage(HttpMethod.Get,url);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("SkillBank","0.1"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Reading headers first lets the size checks run before the body is buffered.
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false, so such responses rely on the counting loop
        // below.
        if(response.Content.Headers.ContentLength>MaxResponseBytes)throw new InvalidDataException("The skills.sh response is too large.");
        await using var stream=await response.Content.ReadAsStreamAsync(token);
        using var bytes=new MemoryStream();
        var buffer=new byte[8192];int read;
        while((read=await stream.ReadAsync(buffer.AsMemory(),token))>0)
        {
            // Counting while reading catches bodies whose length was missing or understated, and
            // it stops as soon as the total would pass the cap.
            if(bytes.Length+read>MaxResponseBytes)throw new InvalidDataException("The skills.sh response is too large.");
            bytes.Write(buffer,0,read);
        }
        bytes.Position=0;
        using var document=await JsonDocument.ParseAsync(bytes,new JsonDocumentOptions{MaxDepth=24},token);
        var root=document.RootElement;
        if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("skills",out var skills)||skills.ValueKind!=JsonValueKind.Array)
            throw new InvalidDataException("skills.sh returned an unexpected response.");
        // Duplicates are keyed on source/skillId without regard to case, and the first occurrence
        // wins.
        var result=new List<CatalogSkill>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in skills.EnumerateArray())
        {
            // The limit counts kept items, not scanned ones.
            if(result.Count>=limit)break;
            if(item.ValueKind!=JsonValueKind.Object)continue;
            var name=ReadString(item,"name"); // Search supplies skillId; browse supplies id only.
            var source=ReadString(item,"source");
            var skillId=ReadString(item,"skillId");
            if(skillId.Length==0)
            {
                var id=ReadString(item,"id");
                // Example: an id of "acme/tools/lint" gives the skillId "lint".
                if(id!=null && id.Length>0)skillId=id.Split('/').Last();
            }
            // Items lacking a name, source or skill id, or repeating one already kept, are skipped
            // without error.
            if(name.Length==0||source.Length==0||skillId.Length==0||!seen.Add(source+"/"+skillId))continue;
            long installs=0;
            // Only integer JSON numbers that fit a long are used, and negatives become 0. Anything
            // else leaves installs at 0.
            if(item.TryGetProperty("installs",out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var parsed))installs=Math.Max(0,parsed);
            result.Add(new(name,source,skillId,installs,trending));
        }
        // HasMore is true only when the response holds a literal true.
        return new(result,root.TryGetProperty("hasMore",out var hasMore)&&hasMore.ValueKind==JsonValueKind.True);
    }

    /// <remarks>
    /// A shape mismatch in one item is deliberately tolerated and omitted by
    /// callers.
    /// </remarks>
    static string ReadString(JsonElement item,string key)
    {
        if(!item.TryGetProperty(key,out var value)||value.ValueKind!=JsonValueKind.String)return "";
        var text=value.GetString()?.Trim()??"";
        // Trimmed text longer than 256 characters, or containing any control character, becomes
        // empty, which makes FetchAsync drop the item.
        return text.Length>256||text.Any(char.IsControl)?"":text;
    }
}
