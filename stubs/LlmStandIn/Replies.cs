/*
 * The stand-in's answers. Each one is computed from the request's system and user prompts by the
 * general rules below; no reply is a stored text.
 *  - Echo: a prompt that hands over text to revise after one of the markers below gets that
 *    text back; the final-review prompt gets it wrapped as 【审查结果】 … 【修订正文】 <text>.
 *  - JSON: a prompt showing a JSON template ("{" then a quote; the system prompt first)
 *    gets bare JSON of the template's shape: every literal keeps its JSON type, a range "A-B"
 *    becomes B, "true/false" becomes true, "…如A/B" becomes A, and strings are filled from the
 *    prompt's own words. Array sizes come from the numbers the prompt asks for (characters,
 *    outline nodes, foreshadowings, tags), from its candidate and pair lines, or else from the
 *    template; outline nodes cover chapters 1..T contiguously, and patches quote the reviewed text.
 *  - Chapter: "请撰写《…》第X章" gets "第X章 <title>" and then about the asked "约N字" of prose.
 *  - Prose: anything else gets plain paragraphs of the asked size ("约N字", "N字左右",
 *    "A-B字", "A-B段", "N条以内"), built from the prompt's words, without markdown or 【】.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlmStandIn;

public static class Replies
{
    private static readonly string[] EchoMarkers = ["=== 本章完整草稿 ===", "=== 需修订的章节 ===", "【待修复正文】", "【待终审修复稿】"];
    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Answer(string system, string user)
    {
        var p = new Prompt(system, user);
        var (marker, at) = EchoMarkers.Select(m => (m, user.LastIndexOf(m, StringComparison.Ordinal))).MaxBy(x => x.Item2);
        if (at >= 0)
        {
            var text = user[(at + marker.Length)..].Trim();
            return marker == "【待终审修复稿】"
                ? $"【审查结果】\n- 已核对{text.Length}字修复稿，{p.Word(0)}一段保持原意。\n【修订正文】\n{text}"
                : text;
        }

        var templateAt = Regex.Match(system, @"\{\s*""");
        var source = system;
        if (!templateAt.Success) { templateAt = Regex.Match(user, @"\{\s*"""); source = user; }
        if (templateAt.Success)
        {
            try
            {
                var i = templateAt.Index;
                return p.Fill(Template.Parse(source, ref i), "", 0, 1, 0)!.ToJsonString(JsonOut);
            }
            catch (Exception) { } // a template that cannot be read gets prose instead
        }

        var chapter = Regex.Match(user, @"请撰写《[^》]*》第([零〇一二两三四五六七八九十百千万\d]+)章");
        if (chapter.Success)
            return $"第{chapter.Groups[1].Value}章 {p.Title(chapter.Length)}\n\n{p.Paragraphs(p.Size() ?? 2000, 0)}";

        var items = Regex.Match(system + user, @"(\d+)条以内");
        if (items.Success)
            return string.Join("\n", Enumerable.Range(0, Math.Min(6, int.Parse(items.Groups[1].Value))).Select(k => "- " + p.Sentence(k)));
        var paragraphs = Regex.Match(system + user, @"(\d+)-\d+段");
        return paragraphs.Success
            ? p.Paragraphs(Math.Min(340, p.Size() ?? 300), int.Parse(paragraphs.Groups[1].Value))
            : p.Paragraphs(p.Size() ?? 80, 0);
    }

    /// <summary>A template value: an object, an array, a string or a bare token such as 0-100.</summary>
    private sealed record Template(char Kind, string Text, List<(string Key, Template Value)> Props, List<Template> Items)
    {
        public static Template Parse(string s, ref int i)
        {
            while (char.IsWhiteSpace(s[i])) i++;
            if (s[i] is '{' or '[')
            {
                var close = s[i] == '{' ? '}' : ']';
                var node = new Template(s[i++], "", [], []);
                while (true)
                {
                    while (char.IsWhiteSpace(s[i]) || s[i] == ',') i++;
                    if (s[i] == close) { i++; return node; }
                    if (close == ']') { node.Items.Add(Parse(s, ref i)); continue; }
                    var key = Parse(s, ref i).Text.Trim();
                    while (s[i] != ':') i++;
                    i++;
                    node.Props.Add((key, Parse(s, ref i)));
                }
            }
            var start = i;
            if (s[i] == '"')
            {
                for (i++; s[i] != '"'; i++) if (s[i] == '\\') i++;
                return new Template('s', s[(start + 1)..i++], [], []);
            }
            while (i < s.Length && s[i] is not (',' or '}' or ']' or ':' or '\n')) i++;
            return new Template('t', s[start..i].Trim(), [], []);
        }
    }

    /// <summary>What the rules read from one request's prompts.</summary>
    private sealed class Prompt
    {
        private const string Function = "的了在是和与着把被这那也都就而及或之其所以为对从向并很还又再已将让使到得地个中上下里不没有";
        private static readonly string[] Roles = ["Protagonist", "Antagonist", "Mentor", "Supporting", "Minor"];
        private readonly string _system, _user, _all;
        private readonly int _seed;
        private readonly List<string> _words;
        /// <summary>Names already in the prompt: "已有角色：" lists, candidates, pair lines, "- 名（身份）：" lines.</summary>
        private readonly List<string> _cast;
        /// <summary>The characters to return: the candidates, or as many new names as the prompt asks.</summary>
        private readonly List<string> _names;
        private readonly List<(string A, string B)> _pairs;
        private readonly int _chapters;
        private readonly string? _find;

        public Prompt(string system, string user)
        {
            (_system, _user, _all) = (system, user, system + "\n" + user);
            _seed = (int)(_all.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u) % 1000003u);

            var existing = Regex.Match(_all, @"已有角色：([^\n]*)").Groups[1].Value.Split('、')
                .Select(n => n.Trim()).Where(n => n.Length is > 1 and < 8 && !n.EndsWith('…') && !n.StartsWith('（'));
            var candidates = Regex.Matches(user, @"候选：(.+?)（").Select(m => m.Groups[1].Value.Trim()).ToList();
            _pairs = Regex.Matches(user, @"\[\d+\]\s*(\S+)\s*与\s*(\S+?)\s*的").Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToList();
            var listed = Regex.Matches(_all, @"^\s*-\s*([\u4e00-\u9fff·]{2,4})（[^）\n]*）：", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
            _cast = existing.Concat(candidates).Concat(_pairs.SelectMany(x => new[] { x.A, x.B })).Concat(listed).Distinct().ToList();

            // Words come from the user prompt's content lines (not its instructions), without their labels.
            var content = user.Split('\n').Where(l => !Regex.IsMatch(l, @"请|不要|必须|禁止|要求|输出|严禁|不可|不得|^\s*-"))
                .Select(l => Regex.Replace(l, @"^\s*(【[^】]*】)?\s*([\u4e00-\u9fff]{1,6}[：:])?", ""));
            _words = Words(string.Join("\n", content));
            if (_words.Count < 4) _words = _words.Concat(Words(user)).Concat(Words(system)).Distinct().ToList();
            if (_words.Count == 0) _words = [$"第{_all.Length}字"];

            var asked = Number(@"必须返回(\d+)个角色|请设计(\d+)个角色");
            _names = candidates.Count > 0 ? candidates : asked is int n ? NewNames(n) : [];
            if (_pairs.Count == 0)
                _pairs = _names.Skip(1).Select(b => (_names[0], b)).ToList();
            _chapters = Number(@"endChapter必须是(\d+)|覆盖全部(\d+)章|目标(\d+)章|目标章节[：:]\s*(\d+)") ?? 12;

            var reviewed = Regex.Matches(user, @"===[^=\n]+===\n").LastOrDefault();
            _find = reviewed == null ? null : Regex.Split(user[(reviewed.Index + reviewed.Length)..], "[，。！？；：\n]")
                .Select(s => s.Trim()).FirstOrDefault(s => s.Length is >= 6 and <= 40);
        }

        private int? Number(string pattern)
        {
            var m = Regex.Match(_all, pattern);
            return m.Success ? int.Parse(m.Groups.Values.Skip(1).First(g => g.Success).Value) : null;
        }

        /// <summary>
        /// CJK runs split at function characters: 2-4 character pieces first, then longer runs cut
        /// into pairs; ASCII words when there is no CJK text.
        /// </summary>
        private static List<string> Words(string text)
        {
            var runs = Regex.Matches(text, "[\u4e00-\u9fff]+").SelectMany(m => m.Value.Split(Function.ToCharArray())).ToList();
            var words = runs.Where(s => s.Length is >= 2 and <= 4)
                .Concat(runs.Where(s => s.Length > 4).SelectMany(s => s.Chunk(2).Select(c => new string(c))))
                .Where(s => s.Length >= 2).Distinct().ToList();
            return words.Count > 0 ? words : Regex.Matches(text, "[A-Za-z]{2,}").Select(m => m.Value).Distinct().ToList();
        }

        /// <summary>Distinct names: a surname and one or two characters taken from the prompt's words.</summary>
        private List<string> NewNames(int count)
        {
            const string surnames = "林陈沈顾苏许陆江周叶白宋秦韩温方唐萧程孟";
            var chars = string.Concat(_words).Where(c => c >= '\u4e00' && !Function.Contains(c)).Distinct().ToList();
            if (chars.Count == 0) chars = [.. "青"];
            var names = new List<string>();
            for (var k = 0; names.Count < count && k < count * 50; k++)
            {
                var given = chars[(_seed + k * 7) % chars.Count] + (k % 2 == 0 ? "" : chars[(_seed / 3 + k * 11) % chars.Count].ToString());
                var name = surnames[(_seed + k * 3) % surnames.Length] + given;
                if (!names.Contains(name) && !_cast.Contains(name)) names.Add(name);
            }
            return names;
        }

        public string Word(int k) => _words[(_seed + k) % _words.Count];

        private string Who(int k) => _cast.Count > 0 ? _cast[k % _cast.Count] : _names.Count > 0 ? _names[k % _names.Count] : Word(k + 1);

        public string Title(int k)
        {
            var title = Word(k) + Word(k + 1);
            return title.Length > 8 ? title[..8] : title;
        }

        public string Sentence(int k) => (k % 4) switch
        {
            0 => $"{Who(k)}把{Word(k)}的事又想了一遍，{Word(k + 1)}还摆在原处。",
            1 => $"“{Word(k)}呢？”{Who(k)}问，{Word(k + 2)}那边没有人回答。",
            2 => $"{Who(k)}没有接话，只是看着{Word(k + 1)}，过了一会儿才提起{Word(k + 3)}。",
            _ => $"{Word(k + 2)}和{Word(k)}之间隔着一段路，{Who(k)}走得不快，{Word(k + 4)}落在后面。",
        };

        /// <summary>About `size` characters of prose in `count` paragraphs (0: one per ~180 characters).</summary>
        public string Paragraphs(int size, int count)
        {
            size = Math.Min(size, 20000);
            var perParagraph = count > 0 ? size / count : 180;
            var text = new StringBuilder();
            var paragraph = new StringBuilder();
            for (var k = 0; text.Length + paragraph.Length < size; k++)
            {
                paragraph.Append(Sentence(k));
                if (paragraph.Length < perParagraph) continue;
                text.Append(paragraph).Append("\n\n");
                paragraph.Clear();
            }
            return (text.ToString() + paragraph).Trim();
        }

        /// <summary>
        /// The size the prompt asks for: a target, "约N字", "N字左右", or the widest "A-B字" range's
        /// middle; an unset "0-0字" range (a style without word counts) asks for no size.
        /// </summary>
        public int? Size()
        {
            foreach (var pattern in new[] { @"目标字数[：:]\s*约?(\d+)字", @"约(\d+)字", @"(\d+)字左右" })
                if (Regex.Match(_all, pattern) is { Success: true } m) return int.Parse(m.Groups[1].Value);
            var widest = Regex.Matches(_all, @"(\d+)\s*-\s*(\d+)字").MaxBy(m => int.Parse(m.Groups[2].Value));
            return widest == null || int.Parse(widest.Groups[2].Value) == 0 ? null : (int.Parse(widest.Groups[1].Value) + int.Parse(widest.Groups[2].Value)) / 2;
        }

        private int Count(string key, int templateCount) => key switch
        {
            "characters" when _names.Count > 0 => _names.Count,
            "relations" => _pairs.Count,
            "plotNodes" => Number(@"(\d+)-\d+个阶段") ?? templateCount,
            "foreshadowings" => Number(@"\d+-(\d+)个伏笔") ?? templateCount,
            "tags" => Number(@"(\d+)-\d+个[^，。]{0,12}标签") ?? templateCount,
            "patches" => _find == null ? 0 : 1,
            "involvedCharacterNames" => Math.Min(2, _cast.Count),
            _ => templateCount,
        };

        /// <summary>Fills one template value; i and n are the enclosing array element's index and count.</summary>
        public JsonNode? Fill(Template t, string key, int i, int n, int outer)
        {
            switch (t.Kind)
            {
                case '{':
                    var obj = new JsonObject();
                    foreach (var (k, v) in t.Props) obj[k] = Fill(v, k, i, n, i);
                    return obj;
                case '[':
                    var count = Count(key, t.Items.Count);
                    var array = new JsonArray();
                    for (var j = 0; j < count && t.Items.Count > 0; j++)
                        array.Add(Fill(t.Items[j % t.Items.Count], key, j, count, outer));
                    return array;
                case 's':
                    return FillString(key, t.Text, i, n, outer);
            }
            var token = t.Text;
            if (token.Contains("true")) return true;
            if (token == "false") return false;
            if (token == "null") return null;
            if (Regex.Match(token, @"^\d+\s*-\s*(\d+)$") is { Success: true } range) return int.Parse(range.Groups[1].Value);
            var (start, end) = (1 + i * _chapters / n, (i + 1) * _chapters / n);
            var set = 1 + i * _chapters / (n + 1);
            return key switch
            {
                "order" => i + 1,
                "startChapter" => start,
                "endChapter" => Math.Max(start, end),
                "setInChapter" => set,
                "expectedResolutionChapter" => Math.Max(set, _chapters - i),
                _ when int.TryParse(token, out var whole) => whole,
                _ when decimal.TryParse(token, System.Globalization.CultureInfo.InvariantCulture, out var number) => number,
                _ => token,
            };
        }

        private string FillString(string key, string literal, int i, int n, int outer)
        {
            var ascii = literal.Length > 0 && literal.All(c => c < 128);
            switch (key)
            {
                case "name": return i < _names.Count ? _names[i] : Who(i);
                case "sourceName" when i < _pairs.Count: return _pairs[i].A;
                case "targetName" when i < _pairs.Count: return _pairs[i].B;
                case "involvedCharacterNames" when _cast.Count > 0: return _cast[(outer * 2 + i) % _cast.Count];
                case "role" when Roles.Contains(literal): return Roles[Math.Min(i, 3) + (i >= 6 ? 1 : 0)];
                case "title": return Title(i * 2 + outer);
                case "summary":
                    var (start, end) = (1 + i * _chapters / n, Math.Max(1 + i * _chapters / n, (i + 1) * _chapters / n));
                    return $"{Who(i)}在{Word(i)}一带追查{Word(i + 1)}，{Word(i + 2)}让局面起了变化，第{start}至{end}章里{Word(i + 3)}的代价逐步显露。";
                case "find" when _find != null: return _find;
                case "replace" when _find != null:
                    var plain = Regex.Replace(_find, "仿佛|像是|某种|宛如|似乎", "");
                    return plain.Length >= 4 ? plain : _find;
                case "gender" when literal is not ("男" or "女"): return i % 2 == 0 ? "男" : "女";
            }
            if (Regex.Match(literal, @"如([^/，。]+)/") is { Success: true } choice) return choice.Groups[1].Value;
            if (ascii || literal.Length == 1) return literal;
            if (char.IsDigit(literal[^1])) return Word(i + outer * 3 + key.Length);
            var stem = literal.Split('，')[0];
            var words = $"{Word(i * 3 + key.Length)}、{Word(i * 3 + key.Length + 1)}";
            return stem.Length <= 4 ? $"{stem}：{words}" : words;
        }
    }
}
