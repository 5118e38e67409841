/*
 * Data holders for a news reply, its posts and an online-count reply; none has logic or checks.
 */
namespace CalreRia.Models
{
    public class NewsResponse
    {
        /// <summary>
        /// Stored apart from posts and latest, so nothing here keeps it equal to the array length
        /// or ties latest to an entry.
        /// </summary>
        public int count { get; set; }
        public NewsPost latest { get; set; }
        public NewsPost[] posts { get; set; }
    }

    public class NewsPost
    {
        public int id { get; set; }
        public string slug { get; set; }
        public string title { get; set; }
        public string excerpt { get; set; }
        public string body { get; set; }
        public string body_html { get; set; }
        /// <summary>
        /// Icon, image, thumbnail and cover fields sit side by side as strings; nothing here picks
        /// one.
        /// </summary>
        public string icon { get; set; }
        public string image { get; set; }
        public string image_url { get; set; }
        public string thumbnail { get; set; }
        public string thumbnail_url { get; set; }
        public string cover { get; set; }
        public string cover_image { get; set; }
        public string author { get; set; }
        public string published_at { get; set; }
        public string url { get; set; }
    }

    public class OnlineResponse
    {
        public int online_count { get; set; }
        public int alliance { get; set; }
        public int horde { get; set; }
    }
}
