// Stands in for AvalonEdit's syntax highlighting registry and .xshd loader
// (ICSharpCode.AvalonEdit.Highlighting, .Highlighting.Xshd): definitions by name and extension,
// with their named colours, rule sets and properties.
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting
{
	public interface IHighlightingDefinition
	{
		string Name { get; }
		HighlightingRuleSet MainRuleSet { get; }
		IEnumerable<HighlightingColor> NamedHighlightingColors { get; }
		IDictionary<string, string> Properties { get; }
		HighlightingColor GetNamedColor(string name);
		HighlightingRuleSet GetNamedRuleSet(string name);
	}

	public class HighlightingRuleSet
	{
		/// <summary>Null for a definition's main rule set.</summary>
		public string Name { get; set; }
	}

	public class HighlightingColor
	{
		public string Name { get; set; }
		public Color? Foreground { get; set; }
		public Color? Background { get; set; }
	}

	/// <summary>
	/// Definitions registered by name and by file extension (both ignoring case); a later
	/// registration under the same name or extension replaces the earlier one.
	/// </summary>
	public class HighlightingManager
	{
		/// <summary>The shared manager; a subclass may put its own instance here.</summary>
		protected static HighlightingManager s_highlightingManager;

		private readonly object m_lock = new object();
		private readonly Dictionary<string, IHighlightingDefinition> m_highlightingsByName = new Dictionary<string, IHighlightingDefinition>(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<string, IHighlightingDefinition> highlightingsByExtension = new Dictionary<string, IHighlightingDefinition>(StringComparer.OrdinalIgnoreCase);

		public static HighlightingManager Instance
		{
			get
			{
				if (s_highlightingManager == null)
					s_highlightingManager = new HighlightingManager();
				return s_highlightingManager;
			}
		}

		public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
		{
			if (highlighting == null)
				throw new ArgumentNullException(nameof(highlighting));
			lock (m_lock)
			{
				if (name != null)
					m_highlightingsByName[name] = highlighting;
				if (extensions != null)
				{
					foreach (string extension in extensions)
						highlightingsByExtension[extension] = highlighting;
				}
			}
		}

		/// <summary>Null when no definition has that name.</summary>
		public IHighlightingDefinition GetDefinition(string name)
		{
			lock (m_lock)
				return name != null && m_highlightingsByName.TryGetValue(name, out IHighlightingDefinition definition) ? definition : null;
		}

		/// <summary>The extension includes its dot, as in ".cs"; null when none is registered.</summary>
		public IHighlightingDefinition GetDefinitionByExtension(string extension)
		{
			lock (m_lock)
				return extension != null && highlightingsByExtension.TryGetValue(extension, out IHighlightingDefinition definition) ? definition : null;
		}
	}
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
	public static class HighlightingLoader
	{
		/// <summary>
		/// Reads an .xshd SyntaxDefinition: its name, its ';'-separated extensions, the named Color
		/// elements, the RuleSet elements (the one without a name is the main one) and the
		/// Property elements. The resolver is accepted for the callers' form and not consulted.
		/// </summary>
		public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver, out string name, out IList<string> extensions)
		{
			XElement root = XDocument.Load(reader).Root;
			if (root == null || root.Name.LocalName != "SyntaxDefinition")
				throw new XmlException("Not a SyntaxDefinition (.xshd) document");
			name = (string)root.Attribute("name");
			extensions = ((string)root.Attribute("extensions") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

			var definition = new XshdHighlightingDefinition(name);
			foreach (XElement element in root.Elements())
			{
				switch (element.Name.LocalName)
				{
					case "Color":
						var color = new HighlightingColor { Name = (string)element.Attribute("name"), Foreground = ParseColor(element, "foreground"), Background = ParseColor(element, "background") };
						if (color.Name != null)
							definition.Colors[color.Name] = color;
						break;
					case "RuleSet":
						var ruleSet = new HighlightingRuleSet { Name = (string)element.Attribute("name") };
						if (ruleSet.Name == null)
							definition.MainRuleSet = ruleSet;
						else
							definition.RuleSets[ruleSet.Name] = ruleSet;
						break;
					case "Property":
						string key = (string)element.Attribute("name");
						if (key != null)
							definition.Properties[key] = (string)element.Attribute("value");
						break;
				}
			}
			return definition;
		}

		private static Color? ParseColor(XElement element, string attribute)
		{
			string value = (string)element.Attribute(attribute);
			return string.IsNullOrWhiteSpace(value) ? null : (Color)ColorConverter.ConvertFromString(value);
		}

		private sealed class XshdHighlightingDefinition : IHighlightingDefinition
		{
			public XshdHighlightingDefinition(string name)
			{
				Name = name;
			}

			public readonly Dictionary<string, HighlightingColor> Colors = new Dictionary<string, HighlightingColor>();
			public readonly Dictionary<string, HighlightingRuleSet> RuleSets = new Dictionary<string, HighlightingRuleSet>();

			public string Name { get; }
			public HighlightingRuleSet MainRuleSet { get; set; }
			public IEnumerable<HighlightingColor> NamedHighlightingColors => Colors.Values;
			public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

			public HighlightingColor GetNamedColor(string name) => Colors.TryGetValue(name, out HighlightingColor color) ? color : null;
			public HighlightingRuleSet GetNamedRuleSet(string name) => string.IsNullOrEmpty(name) ? MainRuleSet : RuleSets.TryGetValue(name, out HighlightingRuleSet ruleSet) ? ruleSet : null;
		}
	}
}
