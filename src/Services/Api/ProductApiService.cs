/*
 * Holds the product shapes the app reads from the API: a list-card summary, a full detail record
 * with media and course attributes, and a media entry. Both product types derive the shown price
 * from the Display amounts by the same rules: a positive sale price below the regular one is a
 * discount, a sale price of zero or less falls back to the regular price, and an effective price
 * at or below zero prints as Free.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelriNix.Maui.Student.Services.Api;

public class ProductListDto
{
    public Guid Id { get; set; }
    public int ShortId { get; set; }
    public short Type { get; set; }
    public string? Name { get; set; }
    public string? Slug { get; set; }
    public string? ShortDescription { get; set; }

    public decimal RegularPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal DisplayRegularPrice { get; set; }
    public decimal DisplaySalePrice { get; set; }
    public string? CurrencyCode { get; set; }
    public string? CurrencySymbol { get; set; }

    public bool IsActive { get; set; }
    public bool IsFeatured { get; set; }
    public bool IsCombo { get; set; }
    public bool IsWebinar { get; set; }
    public bool IsDigital { get; set; }
    public bool RequiresShipping { get; set; }

    public double AverageRating { get; set; }
    public int ReviewCount { get; set; }
    public int SalesCount { get; set; }

    public string? PrimaryImageUrl { get; set; }
    public string? SellOnPlatforms { get; set; }

    /// <summary>
    /// Example: regular 1000 with sale 750 gives true; a sale of 0, or one equal to the regular
    /// price, gives false.
    /// </summary>
    public bool HasDiscount => DisplaySalePrice > 0 && DisplaySalePrice < DisplayRegularPrice;
    /// <summary>
    /// Regular 1000 with sale 0 gives 1000; with sale 750 it gives 750.
    /// </summary>
    public decimal EffectiveDisplayPrice => DisplaySalePrice > 0 ? DisplaySalePrice : DisplayRegularPrice;
    public bool IsFree => EffectiveDisplayPrice <= 0;
    public string Symbol => !string.IsNullOrEmpty(CurrencySymbol) ? CurrencySymbol! : "₹";
    /// <summary>
    /// Free is checked before formatting, so an effective price of 0 shows "Free" rather than "₹0".
    /// </summary>
    public string EffectivePriceText => IsFree ? "Free" : $"{Symbol}{EffectiveDisplayPrice:0.##}";
    public string RegularPriceText => $"{Symbol}{DisplayRegularPrice:0.##}";
}

public class ProductDetailDto
{
    public Guid Id { get; set; }
    public short Type { get; set; }
    public string? Name { get; set; }
    public string? Slug { get; set; }
    public string? ShortDescription { get; set; }
    public string? Description { get; set; }

    public decimal RegularPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal DisplayRegularPrice { get; set; }
    public decimal DisplaySalePrice { get; set; }
    public string? CurrencyCode { get; set; }
    public string? CurrencySymbol { get; set; }

    public bool IsCombo { get; set; }
    public bool IsWebinar { get; set; }
    public bool RequiresShipping { get; set; }

    public double AverageRating { get; set; }
    public int ReviewCount { get; set; }

    public string? PrimaryImageUrl { get; set; }
    public List<ProductMediaDto>? Medias { get; set; }

    // Course attributes.
    public int ValidityDays { get; set; }
    public string? Language { get; set; }
    public string? Level { get; set; }
    public string? SellOnPlatforms { get; set; }

    public bool HasDiscount => DisplaySalePrice > 0 && DisplaySalePrice < DisplayRegularPrice;
    /// <summary>
    /// The decimal ratio is converted to double before rounding: sale 750 on regular 1000 gives 25.
    /// Math.Round uses banker's rounding by default, so an exact 12.5 becomes 12.
    /// </summary>
    public int DiscountPercent => HasDiscount && DisplayRegularPrice > 0
        ? (int)Math.Round((1 - (double)(DisplaySalePrice / DisplayRegularPrice)) * 100)
        : 0;
    /// <summary>
    /// Zero or a negative count both read as Lifetime; 365 reads "365 Days".
    /// </summary>
    public string ValidityText => ValidityDays > 0 ? $"{ValidityDays} Days" : "Lifetime";
    /// <summary>
    /// Adds a space after each comma, so "Android,iOS" becomes "Android, iOS"; null or blank shows
    /// Browser.
    /// </summary>
    public string SupportedDevicesText => !string.IsNullOrWhiteSpace(SellOnPlatforms)
        ? SellOnPlatforms!.Replace(",", ", ")
        : "Browser";

    public decimal EffectiveDisplayPrice => DisplaySalePrice > 0 ? DisplaySalePrice : DisplayRegularPrice;
    public bool IsFree => EffectiveDisplayPrice <= 0;
    public string Symbol => !string.IsNullOrEmpty(CurrencySymbol) ? CurrencySymbol! : "₹";
    /// <summary>
    /// Same rule as the list card: Free wins over a formatted amount, which otherwise uses 0.## and
    /// the rupee fallback symbol.
    /// </summary>
    public string EffectivePriceText => IsFree ? "Free" : $"{Symbol}{EffectiveDisplayPrice:0.##}";
    public string RegularPriceText => $"{Symbol}{DisplayRegularPrice:0.##}";
}

public class ProductMediaDto
{
    public Guid Id { get; set; }
    public int MediaType { get; set; }
    public string? MediaUrl { get; set; }
    public string? MediaText { get; set; }
    public bool IsPrimary { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// Alias that returns MediaUrl unchanged.
    /// </summary>
    public string? Url => MediaUrl;
}
