/*
 * Holds one captured item and its sending status as plain settable properties, with every value
 * except the Selected flag kept as a string, including the creation time.
 */
namespace Jallalia.ScreenHelper
{
    public sealed class BasketItem
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Kind { get; set; }
        public string CreatedUtc { get; set; }
        public bool Selected { get; set; }
        public string State { get; set; }
        public string RequestId { get; set; }
        public string DestinationId { get; set; }
        public string DestinationTitle { get; set; }
        public string Note { get; set; }
    }
}
