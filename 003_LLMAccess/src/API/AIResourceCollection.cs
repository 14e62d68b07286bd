/*
 * Holds URL-and-description pairs and renders them as one plain-text block, in list order: each
 * entry's description, then a "URL: " line, then two empty lines.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace LLMAccess.API
{
    public class AIResourceCollection : Collection<AIResource>
    {
        public void Add(string url, string description)
        {
            this.Add(new AIResource(url, description));
        }


        /// <summary>
        /// Virtual so a subclass can change the layout, while GetResourceDescription only forwards
        /// here. An empty collection yields an empty string.
        /// </summary>
        virtual protected string GenerateDescription()
        {
            StringBuilder sb = new StringBuilder();

            foreach (var item in this)
            {
                sb.AppendLine(item.Description);
                sb.AppendLine("URL: " + item.Url);
                sb.AppendLine();
                sb.AppendLine();
            }

            return sb.ToString();
        }

        public string GetResourceDescription()
        {
            return GenerateDescription();
        }
    }

    public class AIResource
    {
        public string Description { get; set; } = "";
        public string Url { get; set; } = "";

        public AIResource()
        {
        }

        public AIResource(string url, string description)
        {
            Description = description;
            Url = url;
        }

    }
}
