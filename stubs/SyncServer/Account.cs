// Part of the stand-in sync server (see Program.cs): one account's state, kept in memory, and
// how a sync request is merged into it and answered. Urls, titles and positions may be
// encrypted by the client; they are kept as the opaque strings they are.
using System.Xml.Linq;

namespace SyncServer;

class Account
{
    static readonly string[] Positions = { "read", "now", "count" };

    // Threads by url: th elements holding url, title, read, now, count and rl_post.
    readonly Dictionary<string, XElement> threads = new();
    // Board titles by url.
    readonly Dictionary<string, string?> boards = new();
    // The groups by category ("open", "favorite"), as trees of dir name, th url and bd url.
    readonly Dictionary<string, XElement> groups = new();
    readonly List<string> clientIds = new();
    int syncNumber;

    public XDocument Sync(XElement request)
    {
        var sent = new Dictionary<string, XElement>();
        foreach (var thread in request.Descendants("thread"))
        {
            var url = (string?)thread.Attribute("url");
            if (url != null)
            {
                sent[url] = thread;
                Store(url, thread);
            }
        }
        foreach (var board in request.Descendants("bd"))
        {
            boards[(string?)board.Attribute("url") ?? ""] = (string?)board.Attribute("title");
        }

        // A group replaces the stored one when the client saw the latest state.
        var seenLatest = (string?)request.Attribute("sync_number") == syncNumber.ToString();
        var answered = new List<(string category, bool same)>();
        foreach (var group in request.Elements("thread_group"))
        {
            var category = (string?)group.Attribute("category") ?? "";
            var tree = Tree(group);
            if (seenLatest || !groups.ContainsKey(category))
            {
                groups[category] = tree;
            }
            answered.Add((category, XNode.DeepEquals(groups[category], tree)));
        }
        syncNumber++;
        var clientId = (string?)request.Attribute("client_id") ?? "0";
        if (clientId == "0")
        {
            clientId = (clientIds.Count + 1).ToString();
            clientIds.Add(clientId);
        }

        var entities = new XElement("entities");
        var ids = new Dictionary<string, string>();
        XElement Refer(XElement node)
        {
            if (node.Name == "dir")
            {
                return new XElement("dir", node.Attribute("name"), node.Elements().Select(Refer));
            }
            var url = (string)node.Attribute("url")!;
            if (!ids.TryGetValue(node.Name + " " + url, out var id))
            {
                ids[node.Name + " " + url] = id = (ids.Count + 1).ToString();
                entities.Add(node.Name == "th" ? Entity(id, threads[url], sent) : new XElement("bd", new XAttribute("id", id), new XAttribute("url", url), new XAttribute("title", boards[url] ?? "")));
            }
            return new XElement(node.Name, new XAttribute("id", id));
        }
        var answer = answered.Select(a => new XElement("thread_group", new XAttribute("category", a.category),
            a.same ? new XAttribute("s", "n") : null, groups[a.category].Elements().Select(Refer))).ToList();

        return new XDocument(new XElement("sync2ch_response",
            new XAttribute("sync_number", syncNumber), new XAttribute("client_id", clientId),
            new XAttribute("remain", "-1"), new XAttribute("account_type", "stub"), entities, answer));
    }

    // Merges a sent thread into the stored one: the sent title, the larger of each position where
    // both are numbers and the sent one otherwise, the union of the read posts. An excluded thread
    // leaves a stored entry as it is.
    void Store(string url, XElement thread)
    {
        if (threads.TryGetValue(url, out var stored) && (string?)thread.Attribute("exclude") == "true")
        {
            return;
        }
        if (stored == null)
        {
            threads[url] = stored = new XElement("th", new XAttribute("url", url));
        }
        stored.SetAttributeValue("title", (string?)thread.Attribute("title"));
        foreach (var name in Positions)
        {
            var value = (string?)thread.Attribute(name);
            if (value != null)
            {
                var old = (string?)stored.Attribute(name);
                stored.SetAttributeValue(name, int.TryParse(value, out var a) && int.TryParse(old, out var b) ? Math.Max(a, b).ToString() : value);
            }
        }
        var posts = (string?)thread.Attribute("rl_post");
        if (posts != null)
        {
            var old = ((string?)stored.Attribute("rl_post") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            stored.SetAttributeValue("rl_post", string.Join(",", old.Union(posts.Split(',', StringSplitOptions.RemoveEmptyEntries))));
        }
    }

    // A th entity: "n" where the request held the url with the same positions, "u" where it held
    // other ones, "a" where it did not hold it.
    static XElement Entity(string id, XElement stored, Dictionary<string, XElement> sent)
    {
        var s = !sent.TryGetValue((string)stored.Attribute("url")!, out var thread) ? "a"
            : Positions.All(p => (string?)thread.Attribute(p) == (string?)stored.Attribute(p)) ? "n" : "u";
        return new XElement("th", new XAttribute("id", id), stored.Attributes(), new XAttribute("s", s));
    }

    // A request group as a stored tree: dir name, th url, bd url.
    static XElement Tree(XElement group)
    {
        return new XElement("group", group.Elements().Select(e =>
            e.Name == "dir" ? new XElement("dir", new XAttribute("name", (string?)e.Attribute("name") ?? ""), Tree(e).Elements())
            : new XElement(e.Name == "thread" ? "th" : "bd", new XAttribute("url", (string?)e.Attribute("url") ?? ""))));
    }
}
