namespace Fenreria.Core.Tests;

public class GainAndTipsTests
{
    static string Proof(string id) => GainTest.Proof(Catalog.BuiltIn.First(t => t.Id == id));

    [Fact]
    public void ProofTellsHowEachKindOfTweakShowsUp()
    {
        // A tweak with a Measured entry returns that text unchanged.
        Assert.Equal(GainTest.Measured["power_plan"], Proof("power_plan"));
        Assert.Contains("reiniciar", Proof("hags"));
        Assert.StartsWith("Só age dentro do jogo", Proof("game_mode"));
        // A privacy tweak with no Perf entry gets the privacy wording.
        var privacy = Catalog.BuiltIn.First(t => t.Group == Catalog.Privacidade && !GainTest.Perf.ContainsKey(t.Id));
        Assert.Contains("privacidade", GainTest.Proof(privacy));
    }

    [Fact]
    public void VerdictCountsOnlySeparatedRunsTwoPercentApart()
    {
        // The means are 100 and 110, so the gain is +10%, and the runs do not overlap.
        Assert.Equal(10, GainTest.Verdict([100, 101, 99], [110, 111, 109], higherIsBetter: true)!.Value, 6);
        // When lower is better, going from 10 to 9 counts as a 10% gain.
        Assert.Equal(10, GainTest.Verdict([10, 10], [9, 9], higherIsBetter: false)!.Value, 6);
        // Overlapping run ranges give no verdict.
        Assert.Null(GainTest.Verdict([100, 120], [110, 130], higherIsBetter: true));
        // A 1% gap is under the 2% threshold.
        Assert.Null(GainTest.Verdict([100, 100], [101, 101], higherIsBetter: true));
        // An empty side gives no verdict.
        Assert.Null(GainTest.Verdict([], [1], higherIsBetter: true));
    }

    [Fact]
    public void TipsMatchTheGameByAnyOfItsNames()
    {
        Assert.Equal("Sombras globais", GameTips.For("cs2.exe")[2].Setting);
        // Any alias of a game returns the same tip list instance.
        Assert.Same(GameTips.For("Call of Duty: Black Ops"), GameTips.For("Warzone"));
        Assert.Empty(GameTips.For("Jogo Desconhecido"));
    }
}
