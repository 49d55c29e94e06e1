// App.TradePlansAndReview.cs imports this namespace; the brand types it names (BrandWordmark) are declared globally, so it holds nothing of its own.
namespace SysaNix.Branding { }
