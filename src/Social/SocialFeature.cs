using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Cymerio.Social
{
  internal sealed class SocialFeature : Feature
  {
    public override string Name => "social";

    public override void Init(ConfigFile config, GameObject host)
    {
      host.AddComponent<SocialRunner>();
    }

    // the own file and bench row are asked when the menu opens, so they are already there when the page opens
    public override void OnMenuOpened()
    {
      SocialRunner.Prefetch();
    }

    // the profile tab stays out of the navigation
    public override IEnumerable<MenuTab> Tabs()
    {
      yield return new MenuTab("profile", () => new ProfilePage(Net.Me, null), 20) { InNav = false };
    }
  }

  // runs the loads and the waiting search, and asks for the own file once the own steam id is known
  internal sealed class SocialRunner : MonoBehaviour
  {
    private static bool prefetched;
    private static float nextTry;

    private void Awake()
    {
      Profiles.Init(this);
    }

    // the own file is tried every two seconds until the own steam id is known
    private void Update()
    {
      Friends.Tick();
      Profiles.Tick();
      if (!prefetched && Time.unscaledTime > nextTry)
      {
        // The next try is set before this one, so a failing prefetch waits 2 seconds.
        nextTry = Time.unscaledTime + 2f;
        prefetched = Prefetch();
      }
    }

    public static bool Prefetch()
    {
      ulong me = Net.Me;
      // Returns true once the steam id is known, even when sharing is off, so Update stops
      // retrying; with sharing off nothing is asked. It returns false only while the id is still
      // 0.
      if (me == 0 || !Cfg.ShareScores.Value) return me != 0;
      Profiles.Get(me);
      Profiles.Bench(me);
      return true;
    }
  }
}
