// Stand-in for the game's ConfigNode (Assembly-CSharp): parses cfg text - "key = value" lines,
// named nodes in braces, "//" comments - into nodes and values. Written from the add-on's
// callers and the cfg files it reads, not the game's code.
using System.Collections.Generic;
using System.IO;

public class ConfigNode
{
	public string name;
	readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
	readonly List<ConfigNode> nodes = new List<ConfigNode>();

	public ConfigNode(string name = "") { this.name = name; }

	public ConfigNode[] GetNodes() { return nodes.ToArray(); }

	public ConfigNode GetNode(string name)
	{
		foreach (ConfigNode n in nodes)
			if (n.name == name) return n;
		return null;
	}

	public string GetValue(string name)
	{
		foreach (KeyValuePair<string, string> v in values)
			if (v.Key == name) return v.Value;
		return null;
	}

	public bool HasValue(string name) { return GetValue(name) != null; }

	public void AddValue(string name, string value) { values.Add(new KeyValuePair<string, string>(name, value)); }

	public ConfigNode AddNode(string name)
	{
		ConfigNode n = new ConfigNode(name);
		nodes.Add(n);
		return n;
	}

	// The file's top-level nodes and values under an unnamed root; null when it is missing.
	public static ConfigNode Load(string path)
	{
		return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
	}

	public static ConfigNode Parse(string text)
	{
		ConfigNode root = new ConfigNode("root");
		Stack<ConfigNode> open = new Stack<ConfigNode>();
		open.Push(root);
		string pending = null;
		foreach (string raw in text.Split('\n'))
		{
			string line = raw;
			int comment = line.IndexOf("//");
			if (comment >= 0) line = line.Substring(0, comment);
			// Braces may share a line with a name, a value or each other.
			while (line.Length > 0)
			{
				int brace = line.IndexOfAny(new[] { '{', '}' });
				string head = (brace >= 0 ? line.Substring(0, brace) : line).Trim();
				if (head.Length > 0)
				{
					int eq = head.IndexOf('=');
					if (eq >= 0) open.Peek().AddValue(head.Substring(0, eq).Trim(), head.Substring(eq + 1).Trim());
					else pending = head;
				}
				if (brace < 0) break;
				if (line[brace] == '{') { open.Push(open.Peek().AddNode(pending ?? "")); pending = null; }
				else if (open.Count > 1) open.Pop();
				line = line.Substring(brace + 1);
			}
		}
		return root;
	}
}
