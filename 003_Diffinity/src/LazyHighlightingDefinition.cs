/*
 * Stands in for a syntax-colouring definition whose file has not been read yet. Only Name is
 * available without loading. Every other member first calls GetDefinition, which asks the shared
 * manager to parse the file once and keeps the result.
 */
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Highlighting;

namespace Diffinity
{
    public sealed class LazyHighlightingDefinition : IHighlightingDefinition
    {
        public LazyHighlightingDefinition(string name, string resourceName)
        {
            m_name = name;
            m_resourceName = resourceName;
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public HighlightingRuleSet MainRuleSet
        {
            get
            {
                return GetDefinition().MainRuleSet;
            }
        }

        public IEnumerable<HighlightingColor> NamedHighlightingColors
        {
            get
            {
                return GetDefinition().NamedHighlightingColors;
            }
        }

        public IDictionary<string, string> Properties
        {
            get
            {
                return GetDefinition().Properties;
            }
        }

        public HighlightingColor GetNamedColor(string name)
        {
            return GetDefinition().GetNamedColor(name);
        }

        public HighlightingRuleSet GetNamedRuleSet(string name)
        {
            return GetDefinition().GetNamedRuleSet(name);
        }

        /// <summary>
        /// The first call parses the file through DiffinityHighlightingManager.Instance; later
        /// calls reuse the stored definition. If loading throws, nothing is stored, so the next
        /// call tries again.
        /// </summary>
        private IHighlightingDefinition GetDefinition()
        {
            if (m_definition != null)
                return m_definition;
            m_definition = DiffinityHighlightingManager.Instance.LoadHighlighting(m_resourceName);
            return m_definition;
        }

        private string m_name;
        private string m_resourceName;
        private IHighlightingDefinition m_definition;
    }//class LazyHighlightingDefinition
}
