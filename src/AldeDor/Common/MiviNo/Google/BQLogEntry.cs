using Common.DataTypes;

namespace Common.MiviNo.Google
{
    /// <summary>BigQuery app-log の [PriceScouterItem] レコードの data (検索タスクの 1 商品と AI の回答)</summary>
    public record BQLogEntry
    {
        public DateTime ts { get; init; }
        public string uid { get; init; } = string.Empty;
        public Guid TaskId { get; init; }
        public Guid Id { get; init; }
        public string Asin { get; init; } = string.Empty;
        public MarketItemInfo Item { get; init; }
        /// <summary>
        /// Defaults to an empty list, so a record that has no answers still yields an empty list
        /// and never null.
        /// </summary>
        public List<AiAnswer> AiAnswers { get; init; } = new();

        public record AiAnswer(decimal Cost, int InputTokens, int CachedTokens, int OutputTokens);
    }
}
