/*
 * Checks how the line-item rules derive each line's action. The inputs are the parts type, the
 * price against the threshold, the part number and the description patterns. It also checks
 * filtering by configured type and supplement indicator, manual overrides and parts-match results,
 * matching ordered invoices, include-all for APB makes, and change notifications on a line. Each
 * test builds fresh rules over the shared state object.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public sealed class AdjustmentLineItemRulesTests
{
    private static readonly Dictionary<int, ProcessType> NoOverrides = [];

    /// <summary>
    /// Threshold 300 and the two configured types drive the action cases. Only PAN and PAA are
    /// configured, so other type codes are dropped from display.
    /// </summary>
    private readonly GlobalState _state = new()
    {
        PriceThreshold = 300,
        PartsTypes = [new PartsType { Type = "PAN", Desc = "New OEM" }, new PartsType { Type = "PAA", Desc = "Aftermarket" }],
        PartsAdjOperations =
        [
            new PartsAdjOperation { DescMatchPattern = "MOLDING", ProcessType = "N/O" },
            new PartsAdjOperation { DescMatchPattern = "CLIP", ProcessType = "Not To Change" },
        ],
    };

    /// <summary>
    /// A new rules object on each access reads the state as it stands at that moment, so per-test
    /// changes to _state take effect.
    /// </summary>
    private AdjustmentLineItemRules Rules => new(_state);

    /// <summary>
    /// The rows show that a PAN line with part number 52119-1 at 100 is included. With no part
    /// number, or with "ABC", it is left unchanged unless the price is over 300. PAA is included
    /// either way. MOLDING gives Not_To_Order for both types, while CLIP leaves PAN unchanged but
    /// not PAA.
    /// </summary>
    [Theory]
    [InlineData("PAN", "52119-1", 100, "BUMPER", ProcessType.Include)]
    [InlineData("PAN", "", 100, "BUMPER", ProcessType.Not_To_Change)]
    [InlineData("PAN", "ABC", 100, "BUMPER", ProcessType.Not_To_Change)]
    [InlineData("PAN", "", 301, "BUMPER", ProcessType.Include)]
    [InlineData("PAA", "", 100, "BUMPER", ProcessType.Include)]
    [InlineData("PAN", "52119-1", 100, "SIDE MOLDING", ProcessType.Not_To_Order)]
    [InlineData("PAN", "52119-1", 100, "BUMPER CLIP", ProcessType.Not_To_Change)]
    [InlineData("PAA", "", 100, "BUMPER CLIP", ProcessType.Include)]
    [InlineData("PAA", "", 100, "SIDE MOLDING", ProcessType.Not_To_Order)]
    public void BuildDisplayItems_DerivesTheActionFromTypePricePartNumberAndOperations(
        string type, string partNumber, double amount, string description, ProcessType expected)
    {
        var item = Line(1, type, partNumber, description, amount: amount);

        var shown = Assert.Single(Rules.BuildDisplayItems([item], false, NoOverrides, null));

        Assert.Equal(expected, shown.Action);
        Assert.Equal(_state.PartsTypes.First(partsType => partsType.Type == type).Desc, shown.PartsTypeName);
    }

    [Theory]
    [InlineData(false, new[] { 1, 2, 3 })]
    [InlineData(true, new[] { 3 })]
    public void BuildDisplayItems_DropsUnconfiguredTypes_AndKeepsOnlySupplementsWhenAsked(bool supplementOnly, int[] expected)
    {
        LineItemModel[] items =
        [
            Line(1, "PAN", "P1", "BUMPER"), Line(2, "PAN", "P2", "GRILLE", lineInd: "E"),
            Line(3, "PAN", "P3", "HOOD", lineInd: "S01"), Line(4, "PAL", "P4", "LAMP", lineInd: "S01"),
        ];

        var shown = Rules.BuildDisplayItems(items, supplementOnly, NoOverrides, null);

        Assert.Equal(expected, shown.Select(item => item.LineNum));
    }

    [Fact]
    public void BuildDisplayItems_AppliesManualOverrides_ThenThePartsMatchState()
    {
        LineItemModel[] items = [Line(1, "PAN", "P1", "BUMPER"), Line(2, "PAN", "P2", "GRILLE"), Line(3, "PAN", "", "HOOD")];
        var overrides = new Dictionary<int, ProcessType> { [1] = ProcessType.Not_To_Order, [2] = ProcessType.Not_To_Order };
        var match = new EmsPartsMatchDto
        {
            NewParts = [2],
            Parts = { [3] = new PartsMatchPartsInfo { MatchResult = [new() { Qty = 2 }, new() { Qty = 0 }], VendorParts = [new() { Qty = 3 }] } },
        };

        var shown = Rules.BuildDisplayItems(items, false, overrides, match);

        Assert.Equal([ProcessType.Not_To_Order, ProcessType.Not_To_Change, ProcessType.Not_To_Change], shown.Select(item => item.Action));
        Assert.Equal("2 (5)", shown[2].PartsSourceDisplay);
    }

    [Theory]
    [InlineData(0, 3)]
    [InlineData(2, 2)]
    [InlineData(4, 3)]
    public void BuildDisplayItems_MatchesOrderedInvoices_DescriptionFirst(int preservedQuantity, int expectedQuantity)
    {
        LineItemModel[] items = [Line(1, "PAN", "00-AB12#", "BUMPER", qty: 5), Line(2, "PAN", "AB12", "GRILLE", qty: 1)];
        var invoices = new List<OrderedInvoice>
        {
            new() { Pn = "AB12", PartsName = "GRILLE", Qty = 1, InvoiceNumber = 7 },
            new() { Pn = "ab-12", PartsName = "OTHER", Qty = 2, InvoiceNumber = 8 },
        };
        var preserved = preservedQuantity > 0 ? new Dictionary<int, int> { [1] = preservedQuantity } : null;

        var shown = Rules.BuildDisplayItems(items, false, NoOverrides, new EmsPartsMatchDto { OrderedInvoices = invoices }, preserved);

        Assert.Equal((ProcessType.Include, expectedQuantity, $"5 - 2 = {expectedQuantity}", "already ordered 2 in invoice 8"),
            (shown[0].Action, shown[0].Qty, shown[0].CustomQtyDisplay, shown[0].OrderedInvoiceTooltip));
        Assert.Equal((ProcessType.Not_To_Order, 0, "1 - 1 = 0", "already ordered 1 in invoice 7"),
            (shown[1].Action, shown[1].Qty, shown[1].CustomQtyDisplay, shown[1].OrderedInvoiceTooltip));
        // Matching works on counts of its own and never lowers the invoice quantities.
        Assert.Equal([1, 2], invoices.Select(invoice => invoice.Qty));
    }

    /// <summary>
    /// Include-all is off in the first row, so nothing changes. " honda " still matches the
    /// configured make "Honda", so the APB line stays unchanged. For TOYOTA, every unchanged line
    /// is included. The Not_To_Order line is never touched.
    /// </summary>
    [Theory]
    [InlineData(false, "HONDA", ProcessType.Not_To_Change, ProcessType.Not_To_Change)]
    [InlineData(true, " honda ", ProcessType.Include, ProcessType.Not_To_Change)]
    [InlineData(true, "TOYOTA", ProcessType.Include, ProcessType.Include)]
    public void ApplyIncludeAll_IncludesUnchangedLines_ExceptApbPartsOfAnApbMake(
        bool allowed, string make, ProcessType expectedPlain, ProcessType expectedApb)
    {
        // Changing the shared state here affects only this test, because xUnit creates a new class
        // instance for each test.
        _state.AllowIncludeAll = allowed;
        _state.ApbPatterns = ["^APB"];
        _state.ClientInfo = new ClientV3 { ApbMakes = ["Honda"] };
        LineItemModel[] items =
        [
            Line(1, "PAN", "", "BUMPER", action: ProcessType.Not_To_Change),
            Line(2, "PAN", "", "APB PANEL", action: ProcessType.Not_To_Change),
            Line(3, "PAN", "P3", "HOOD", action: ProcessType.Not_To_Order),
        ];

        Rules.ApplyIncludeAll(items, make);

        Assert.Equal([expectedPlain, expectedApb, ProcessType.Not_To_Order], items.Select(item => item.Action));
    }

    [Fact]
    public void LineItem_NotifiesEditHighlightsAndAmountText_WhenActionOrAmountChanges()
    {
        var item = Line(1, "PAN", "P1", "BUMPER");
        // The baseline is taken before the part number edit, so the edit flag compares P2 against
        // P1.
        item.CaptureBaseline();
        item.PartsNum = "P2";
        var raised = new List<string?>();
        item.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        item.Action = ProcessType.Not_To_Order;
        item.Amount = 50;

        Assert.False(item.IsPartsNumEdited);
        // The flag is raised once for the action change and once for the amount change, and it
        // reads false after them.
        Assert.Equal(2, raised.Count(name => name == nameof(LineItemModel.IsPartsNumEdited)));
        Assert.Contains(nameof(LineItemModel.FormattedAmount), raised);
    }

    /// <summary>
    /// The defaults give an included single unit at 100, below the 300 threshold, with no
    /// supplement indicator.
    /// </summary>
    private static LineItemModel Line(
        int lineNum, string type, string partNumber, string description,
        double amount = 100, int qty = 1, string lineInd = "", ProcessType action = ProcessType.Include) => new()
        {
            LineNum = lineNum, PartsTypeCode = type, PartsNum = partNumber, Description = description,
            Amount = amount, Qty = qty, LineInd = lineInd, Action = action,
        };
}
