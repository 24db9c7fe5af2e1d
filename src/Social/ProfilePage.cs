/*
 * Shows a player's record from Profiles: a head with face, name and rank, summary tiles, aim
 * trainer bests and route times. On the player's own page it also offers a name search, and each
 * hit opens a child ProfilePage. Faces come from Friends, which gives null until Steam has one, so
 * Live folds their arrival into the key it returns.
 */
using System.Collections.Generic;
using System.Globalization;
using Cymerio.AimTrainer;

namespace Cymerio.Social
{
  // a player's page: what the score site has on them, and on the own page the player search
  internal sealed class ProfilePage : MenuPage
  {
    private readonly ulong steam;
    /// <summary>
    /// A name from whoever opened the page, used when the score site has none.
    /// </summary>
    private readonly string name;

    public ProfilePage(ulong steam, string name = null)
    {
      this.steam = steam;
      this.name = name;
    }

    private bool Own => steam == Net.Me;

    public override string[] Path { get { return Own ? new[] { "profile" } : new[] { "profile", Title(Profiles.Get(steam)) }; } }
    public override bool InSearch => false;

    // rebuilt when an answer or a face comes in
    public override string Live()
    {
      int haveFaces = 0;
      // On the own page each search hit whose face has arrived adds one, so the key changes as
      // each one comes in.
      if (Own) foreach (Profiles.Hit h in Profiles.Hits) if (Friends.HasFace(ulong.Parse(h.steam, CultureInfo.InvariantCulture))) haveFaces++;
      return Profiles.Version + "|" + Friends.HasFace(steam) + "|" + haveFaces;
    }

    private string Title(Profiles.Player p)
    {
      // The score site's name wins, then the name passed in, then the game's plain name for the
      // id.
      if (p.Name != null) return p.Name;
      return name ?? Game.PlainName(steam);
    }

    public override void Build(PageUI ui)
    {
      ui.Crumb();
      Profiles.Player p = Profiles.Get(steam);
      Profiles.BenchRow bench = Profiles.Bench(steam);
      bool leveled = Profiles.OwnLevel(p, out float level, out int played, out int of);
      // Banned wins over the handle, and the handle over the bare id.
      string line = p.Banned ? "banned" : p.Handle != null ? "@" + p.Handle : steam.ToString(CultureInfo.InvariantCulture);
      // The large face is preferred and the small one fills in; both calls queue a fetch when the
      // face is missing.
      ui.Head(Friends.Face(steam, true) ?? Friends.Face(steam), Title(p), line, null,
        leveled ? Profiles.RankName(level) : null, Profiles.RankColor(level));

      if (p.State == Profiles.State.Loading) ui.Note("loading");
      else if (p.State == Profiles.State.Failed) ui.Note("the score site did not answer");
      else if (p.State == Profiles.State.None) ui.Note("nothing on file yet");
      else
      {
        ui.Tiles(new[]
        {
          new KeyValuePair<string, string>("trained", p.Trained < 0 ? "-" : Hours(p.Trained)),
          new KeyValuePair<string, string>("bench place", bench != null ? "#" + bench.place.ToString(CultureInfo.InvariantCulture) + " of " + Profiles.BenchPlayers.ToString(CultureInfo.InvariantCulture) : "-"),
          new KeyValuePair<string, string>("level", leveled ? level.ToString("0.0", CultureInfo.InvariantCulture) + ", " + played + " of " + of : "-"),
        });
        if (p.Best.Count > 0) ui.Header("aim trainer");
        foreach (ScenarioDef d in Scenarios.All)
        {
          // Bests are keyed by the scenario id's text and listed in Scenarios.All order.
          if (!p.Best.TryGetValue(d.Id.ToString(), out Profiles.Best b)) continue;
          ui.Row2(d.Title, ArenaFeature.Fmt(b.score), "#" + b.rank.ToString(CultureInfo.InvariantCulture) + " of " + b.total.ToString(CultureInfo.InvariantCulture), null);
        }
        if (p.Routes.Count > 0) ui.Header("routes");
        foreach (Profiles.RouteTime r in p.Routes)
          ui.Row2(r.Map + " " + r.Pool + ", spawn " + (r.Spawn + 1) + ", " + r.Weapon,
            (r.Ms / 1000f).ToString("0.00", CultureInfo.InvariantCulture) + "s",
            "#" + r.Rank.ToString(CultureInfo.InvariantCulture) + " of " + r.Total.ToString(CultureInfo.InvariantCulture), null);
      }
      // Other players' pages end here, without the search.
      if (!Own) return;

      ui.Header("find a player");
      ui.Field(new TextBox.Options { Text = Profiles.SearchFor, Placeholder = "name", Key = "profile search", Changed = Profiles.Search });
      if (Profiles.Searching) ui.Note("searching");
      else if (Profiles.SearchFailed) ui.Note("the score site did not answer");
      else if (Profiles.SearchFor.Length > 0 && Profiles.Hits.Count == 0) ui.Note("nobody by that name");
      foreach (Profiles.Hit h in Profiles.Hits)
      {
        ulong id = ulong.Parse(h.steam, CultureInfo.InvariantCulture);
        // Declared inside the loop, so each button's lambda opens its own hit.
        string hitName = h.name;
        ui.Person(Friends.Face(id), hitName, null, () => ui.Show(Child(new ProfilePage(id, hitName))));
      }
    }

    private static string Hours(int seconds)
    {
      // Under an hour gives whole minutes, 3599 giving "59 min"; otherwise hours to one decimal at
      // most, 5400 giving "1.5 h" and 7200 giving "2 h".
      return seconds < 3600 ? (seconds / 60) + " min" : (seconds / 3600f).ToString("0.#", CultureInfo.InvariantCulture) + " h";
    }
  }
}
