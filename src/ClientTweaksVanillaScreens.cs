/*
 * Keeps vanilla black screens for sleep, death, teleport and the home respawn while Intermission
 * is loaded, by driving Hud through two Harmony patches. Setup runs first: it detects the plugins,
 * resolves the reflected Hud and Game fields and sets the flags that both patch classes read in
 * Prepare. Hud.Awake calls OnHudAwake, which records the original teleport panel and builds a
 * hidden copy of the loading art tied to that Hud instance. Each Hud.UpdateBlackScreen call is
 * wrapped by BeforeBlackScreen, which may swap the teleporting field for the call, and
 * AfterBlackScreen, which puts it back and then hides or restores graphics according to
 * WantedMode. All state is static, each piece remembers the Hud it belongs to, and Restore is the
 * one path back to the normal state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Keeps vanilla's black screens when Intermission is installed. For sleep, death, teleport and the
    // home/respawn screen, Intermission's loading picture and tip are hidden by disabling their graphics.
    // The home/respawn screen also shows a copy of vanilla's loading art. For teleports, Hud is handed
    // its original "Teleporting" panel for the duration of the black-screen call. Each screen is switched
    // by a Features flag and skipped where Arrow Turn already handles it.
    internal static class VanillaScreens
    {
        /// <summary>
        /// Keys looked up in the BepInEx chainloader's plugin table; the first also sets the patch
        /// order through HarmonyAfter on the postfix.
        /// </summary>
        internal const string IntermissionGuid = "redseiko.valheim.intermission";
        internal const string ArrowTurnGuid = "zalnenex.arrowturn";
        /// <summary>
        /// Screen codes shared by WantedMode, ModeEnabled, s_mode and TestForce; the same values
        /// are passed to ArrowTurnCfg.HasScreen.
        /// </summary>
        internal const int MODE_NONE = 0;                // no screen handled
        internal const int MODE_SLEEP = 1;               // black-screen call: asleep
        internal const int MODE_DEATH = 2;               // black-screen call: dead
        internal const int MODE_TELEPORT = 3;            // black-screen call: teleporting
        internal const int MODE_HOME = 4;                // black-screen call: no player yet (respawn at home)

        /// <summary>
        /// Set by Setup and read by both patch classes' Prepare, which return false while
        /// IntermissionPresent is unset, so Setup has to run before the patches are applied.
        /// </summary>
        internal static bool IntermissionPresent;
        internal static bool ArrowTurnPresent;
        internal static bool DeathBroken;               // Game.m_respawnAfterDeath / m_firstSpawn missing - death left vanilla
        internal static bool TeleportBroken;            // same gate for the teleport and home screens

        /// <summary>
        /// Reflected private Hud fields; AccessTools.Field gives null for a field that does not
        /// exist, and Setup treats any null here as an unknown Hud layout.
        /// </summary>
        static readonly FieldInfo s_hudLoadingScreen =
            AccessTools.Field(typeof(Hud), "m_loadingScreen");
        static readonly FieldInfo s_hudLoadingImage =
            AccessTools.Field(typeof(Hud), "m_loadingImage");
        static readonly FieldInfo s_hudLoadingTip =
            AccessTools.Field(typeof(Hud), "m_loadingTip");
        /// <summary>
        /// Read and written on every black-screen call to hand Hud its original teleport panel and
        /// to put the previous value back.
        /// </summary>
        internal static readonly FieldInfo s_hudTeleportingProgress =
            AccessTools.Field(typeof(Hud), "m_teleportingProgress");
        /// <summary>
        /// Private Game flags that tell a home respawn apart from a first spawn or a respawn after
        /// death; if either is missing, the death, teleport and home screens are turned off.
        /// </summary>
        static readonly FieldInfo s_gameRespawnAfterDeath =
            AccessTools.Field(typeof(Game), "m_respawnAfterDeath");
        static readonly FieldInfo s_gameFirstSpawn =
            AccessTools.Field(typeof(Game), "m_firstSpawn");
        /// <summary>
        /// Found by Setup by walking up from the loading image's field type to
        /// UnityEngine.UI.Graphic; HideUnder disables only components assignable to this type.
        /// </summary>
        static Type s_graphicType;
        /// <summary>
        /// The string text property on the tip's field type, used to copy the live tip text onto
        /// the art copy; while null, the copy keeps the text it was cloned with.
        /// </summary>
        static PropertyInfo s_tmpTextProp;

        // The graphics disabled while a handled black screen is up.
        static bool s_hidden;
        /// <summary>
        /// The Hud the graphics were hidden under; AfterBlackScreen restores at once when a
        /// different Hud instance calls in.
        /// </summary>
        static Hud s_hiddenHud;
        /// <summary>
        /// Every graphic Hide disabled, re-enabled and cleared by Restore; entries may turn into
        /// destroyed objects, which Restore skips.
        /// </summary>
        static readonly List<Behaviour> s_hiddenGraphics = new List<Behaviour>();
        /// <summary>
        /// The mode that started or last refreshed the held screen; MODE_NONE whenever nothing is
        /// hidden.
        /// </summary>
        static int s_mode;

        // The copy of vanilla's loading art, built in Hud.Awake under the loading panel.
        static GameObject s_vanillaArt;
        /// <summary>
        /// The Hud that owns the copy; ShowVanillaArt ignores requests from any other instance.
        /// </summary>
        static Hud s_vanillaArtHud;
        static Component s_vanillaTipCopy;          // the tip component on the copy

        // Hud's original "Teleporting" panel, recorded in Hud.Awake.
        static GameObject s_origTeleport;
        static Hud s_origTeleportHud;

        // The switch in BeforeBlackScreen -> AfterBlackScreen.
        static bool s_swapped;
        /// <summary>
        /// The value the teleporting field held before the swap, written back in AfterBlackScreen
        /// and cleared right after.
        /// </summary>
        static GameObject s_swapSaved;

        // Intermission's picture picker, by name when the mod is there:
        // Intermission.HudUtils.SetLoadingImage, .SetLoadingTip and
        // Intermission.ImageScaleUtils.ScaleLerpLoadingImage.
        static MethodInfo s_imSetLoadingImage;
        static MethodInfo s_imSetLoadingTip;
        static MethodInfo s_imScaleLerp;

        /// <summary>
        /// True only for the live Hud, so a panel recorded under an earlier Hud does not count.
        /// </summary>
        internal static bool HaveOriginalTeleportPanel
        {
            get { return s_origTeleport != null && Hud.instance != null && s_origTeleportHud == Hud.instance; }
        }

        internal static bool HaveVanillaCopies
        {
            get { return s_vanillaArt != null && Hud.instance != null && s_vanillaArtHud == Hud.instance; }
        }

        /// <summary>
        /// Checks only the copy's own active flag; the copy is actually drawn only while the
        /// loading panel above it is active as well.
        /// </summary>
        internal static bool VanillaCopiesShown
        {
            get { return s_vanillaArt != null && s_vanillaArt.activeSelf; }
        }

        /// <summary>
        /// True when Hud's teleporting field currently holds anything other than the recorded
        /// original panel; false when no original is known or it belongs to another Hud.
        /// </summary>
        internal static bool TeleportRepointed
        {
            get
            {
                if( !HaveOriginalTeleportPanel || s_hudTeleportingProgress == null )
                {
                    return false;
                }

                GameObject current = s_hudTeleportingProgress.GetValue( Hud.instance ) as GameObject;
                return current != s_origTeleport;
            }
        }

        // Detects Intermission and Arrow Turn, finds the Hud fields and binds Intermission's picture picker.
        internal static bool Setup()
        {
            // Plain presence checks in the chainloader's loaded plugin table; nothing else about
            // either plugin is verified.
            IntermissionPresent = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey( IntermissionGuid );
            ArrowTurnPresent = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey( ArrowTurnGuid );
            if( !IntermissionPresent )
            {
                ClientTweaksPlugin.Log.LogInfo( "Vanilla screens: Intermission (" + IntermissionGuid + ") is not installed - the sleep, death and teleport screens are vanilla anyway; nothing patched." );
                return false;
            }

            // With Arrow Turn present, the screens it handles are left out one by one later in
            // ModeEnabled; Setup stops here only when it handles all of them.
            if( ArrowTurnPresent )
            {
                ClientTweaksPlugin.Log.LogInfo( "Vanilla screens: " + ArrowTurnCfg.Describe() + "." );
                if( ArrowTurnCfg.HasAllScreens() )
                {
                    // Arrow Turn handles every screen -- nothing left to do here.
                    return false;
                }
            }

            // Walks the loading image's declared type up its base types; a type not derived from
            // UnityEngine.UI.Graphic leaves s_graphicType null, which fails the check below.
            if( s_hudLoadingImage != null )
            {
                Type type = s_hudLoadingImage.FieldType;
                while( type != null )
                {
                    if( type.FullName == "UnityEngine.UI.Graphic" )
                    {
                        s_graphicType = type;
                        break;
                    }

                    type = type.BaseType;
                }
            }

            // Hide, HideUnder and the panel hand-over read these without null checks, so Setup
            // returns false when any of them is missing.
            if( s_hudLoadingScreen == null || s_hudLoadingImage == null || s_hudLoadingTip == null
                || s_graphicType == null || s_hudTeleportingProgress == null )
            {
                ClientTweaksPlugin.Log.LogWarning( "Vanilla screens: this Valheim's Hud is not laid out the way this mod knows - those screens are left to Intermission." );
                return false;
            }

            // Looks up a public string property named text on the tip's type; if there is none,
            // tip text is simply not copied to the art copy.
            s_tmpTextProp = s_hudLoadingTip.FieldType.GetProperty( "text", typeof( string ) );

            // Without these two flags WantedMode cannot tell a home respawn from the other spawns,
            // so only the sleep screen stays available.
            if( s_gameRespawnAfterDeath == null || s_gameFirstSpawn == null )
            {
                DeathBroken = true;
                TeleportBroken = true;
                ClientTweaksPlugin.Log.LogWarning( "Vanilla screens: Game.m_respawnAfterDeath / m_firstSpawn are gone - only the sleep screen is handled." );
            }

            // Reached only with a usable Hud layout; a failed reroll lookup does not change the
            // true result.
            ResolveIntermissionReroll();
            return true;
        }

        // Binds Intermission's picture picker and image scaler by name; any failure only turns the reroll off.
        static void ResolveIntermissionReroll()
        {
            try
            {
                BepInEx.PluginInfo info;
                // The plugin's Instance supplies the assembly that holds Intermission's utility
                // types.
                if( !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue( IntermissionGuid, out info ) || info == null || info.Instance == null )
                {
                    return;
                }

                Assembly assembly = info.Instance.GetType().Assembly;
                Type hudUtils = assembly.GetType( "Intermission.HudUtils" );
                Type imageScaleUtils = assembly.GetType( "Intermission.ImageScaleUtils" );
                // Each type and method is looked up separately; a missing one leaves only its own
                // MethodInfo null, and RerollPicture skips each null one.
                if( hudUtils != null )
                {
                    s_imSetLoadingImage = AccessTools.Method( hudUtils, "SetLoadingImage" );
                    s_imSetLoadingTip = AccessTools.Method( hudUtils, "SetLoadingTip" );
                }

                if( imageScaleUtils != null )
                {
                    s_imScaleLerp = AccessTools.Method( imageScaleUtils, "ScaleLerpLoadingImage" );
                }

                // Only the picture picker's absence is logged, because without it the death screen
                // keeps its old picture; a missing tip setter or scaler stays silent.
                if( s_imSetLoadingImage == null )
                {
                    ClientTweaksPlugin.Log.LogWarning( "Vanilla screens: Intermission's picture picker was not found - after the death black, its art shows the picture picked at the moment of death." );
                }
            }
            catch( Exception ex )
            {
                // All three are cleared so none of them is called after a failed lookup.
                s_imSetLoadingImage = null;
                s_imSetLoadingTip = null;
                s_imScaleLerp = null;
                Quiet.Once( "VanillaScreens: Intermission lookup", ex );
            }
        }

        /// <summary>
        /// Each mode needs its Features switch on and must not be one that ArrowTurnCfg reports as
        /// handled; death also needs DeathBroken clear, teleport and home need TeleportBroken
        /// clear. Any other value, MODE_NONE included, gives false.
        /// </summary>
        internal static bool ModeEnabled( int mode )
        {
            if( mode == MODE_SLEEP )
            {
                return Features.On( Features.VanillaSleepScreen ) && !ArrowTurnCfg.HasScreen( mode );
            }

            if( mode == MODE_DEATH )
            {
                return !DeathBroken && Features.On( Features.VanillaDeathScreen ) && !ArrowTurnCfg.HasScreen( mode );
            }

            return ( mode == MODE_TELEPORT || mode == MODE_HOME ) && !TeleportBroken && Features.On( Features.VanillaTeleportScreen ) && !ArrowTurnCfg.HasScreen( mode );
        }

        internal static int TestForce;               // debug overlay: 1, 2, 3 or 4 forces that screen over any real reason.

        // Which screen the black-screen call is for: asleep, then teleporting, then dead. With no player,
        // the home screen unless Game is on its first spawn or respawning after death.
        internal static int WantedMode( Player player )
        {
            // A forced mode still passes through ModeEnabled, so forcing a disabled screen returns
            // MODE_NONE without looking at the real state.
            if( TestForce != MODE_NONE )
            {
                return ModeEnabled( TestForce ) ? TestForce : MODE_NONE;
            }

            // Order matters: a sleeping player who is also teleporting or dead counts as asleep,
            // and a teleporting one counts as teleporting even if dead. A living player with none
            // of these gets MODE_NONE.
            if( player != null )
            {
                if( player.IsSleeping() )
                {
                    return ModeEnabled( MODE_SLEEP ) ? MODE_SLEEP : MODE_NONE;
                }

                if( player.IsTeleporting() )
                {
                    return ModeEnabled( MODE_TELEPORT ) ? MODE_TELEPORT : MODE_NONE;
                }

                if( player.IsDead() )
                {
                    return ModeEnabled( MODE_DEATH ) ? MODE_DEATH : MODE_NONE;
                }

                return MODE_NONE;
            }

            // With no player only the home screen is possible; its switch is checked first so
            // Game's private flags are not read when it is off.
            if( !ModeEnabled( MODE_HOME ) )
            {
                return MODE_NONE;
            }

            Game game = Game.instance;
            if( game == null || game.IsShuttingDown() )
            {
                return MODE_NONE;
            }

            try
            {
                // Example: on a first spawn m_firstSpawn is true, and after a death
                // m_respawnAfterDeath is true; both give MODE_NONE, so the home screen is chosen
                // only when both are false.
                if( (bool)s_gameFirstSpawn.GetValue( game ) || (bool)s_gameRespawnAfterDeath.GetValue( game ) )
                {
                    return MODE_NONE;
                }

                return MODE_HOME;
            }
            catch( Exception exception )
            {
                // A cast or reflection failure marks the flags unusable for the rest of the
                // session, which turns off the death, teleport and home screens in ModeEnabled.
                DeathBroken = true;
                TeleportBroken = true;
                Quiet.Once( "VanillaScreens: respawn kind", exception );
                return MODE_NONE;
            }
        }

        // Hud.Awake: record Hud's original teleport panel and build a disabled copy of vanilla's loading
        // art (image, fades, darkening, tip and separator) under the loading panel.
        internal static void OnHudAwake( Hud hud )
        {
            // Everything is cleared first so a failure below leaves nothing pointing at a previous
            // Hud's objects.
            s_vanillaArt = null;
            s_vanillaArtHud = null;
            s_vanillaTipCopy = null;
            s_origTeleport = null;
            s_origTeleportHud = null;

            GameObject holder = null;
            try
            {
                GameObject loadingProgress = hud.m_loadingProgress;
                // Recorded only when the teleporting field holds a panel distinct from the loading
                // one; when both are the same object there is no separate original to hand back.
                GameObject teleporting = s_hudTeleportingProgress.GetValue( hud ) as GameObject;
                if( teleporting != null && teleporting != loadingProgress )
                {
                    s_origTeleport = teleporting;
                    s_origTeleportHud = hud;
                }

                // Without a loading panel there is nothing to copy; the teleport panel above is
                // still recorded.
                if( loadingProgress == null )
                {
                    return;
                }

                Transform loadingPanel = loadingProgress.transform;
                // Created inactive so the clones stay off screen until a home screen asks for
                // them.
                holder = new GameObject( "ZalneNexVanillaArt", typeof( RectTransform ) );
                holder.SetActive( false );
                RectTransform rect = (RectTransform)holder.transform;
                rect.SetParent( loadingPanel, false );
                // Stretches the holder over the whole loading panel so the clones keep their
                // layout against the same area.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2( 0.5f, 0.5f );
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;
                // First sibling, so in UI draw order the copy sits behind everything else in the
                // loading panel.
                rect.SetAsFirstSibling();

                Component image = s_hudLoadingImage.GetValue( hud ) as Component;
                Component tip = s_hudLoadingTip.GetValue( hud ) as Component;
                // Image and tip are cloned only while they are still direct children of the
                // loading panel, otherwise skipped. The fades, darkening and separator are found
                // by name and skipped when absent. The copy order sets draw order among the
                // clones, so the tip is drawn over the darkening.
                CopyInto( holder.transform, image != null && image.transform.parent == loadingPanel ? image.gameObject : null );
                CopyInto( holder.transform, FindChild( loadingPanel, "TopFade" ) );
                CopyInto( holder.transform, FindChild( loadingPanel, "BottomFade" ) );
                CopyInto( holder.transform, FindChild( loadingPanel, "text_darken" ) );
                GameObject tipCopy = CopyInto( holder.transform, tip != null && tip.transform.parent == loadingPanel ? tip.gameObject : null );
                CopyInto( holder.transform, FindChild( loadingPanel, "panel_separator" ) );

                if( tipCopy != null && tip != null )
                {
                    // The clone carries a component of the tip's exact type, which ShowVanillaArt
                    // uses as the target for the live tip text.
                    s_vanillaTipCopy = tipCopy.GetComponent( tip.GetType() );
                }

                s_vanillaArt = holder;
                s_vanillaArtHud = hud;
            }
            catch( Exception exception )
            {
                // On failure no copy is kept and the partly built holder is destroyed, so later
                // home screens run without the vanilla art.
                s_vanillaArt = null;
                s_vanillaTipCopy = null;
                try
                {
                    if( holder != null )
                    {
                        GameObject.Destroy( holder );
                    }
                }
                catch( Exception )
                {
                }

                Quiet.Once( "VanillaScreens: copying vanilla's loading art (the TeleportHome respawn screen will be plain black + spinner)", exception );
            }
        }

        static GameObject FindChild( Transform parent, string name )
        {
            // Transform.Find with a plain name searches only direct children, so these pieces are
            // found only when they sit directly under the loading panel.
            Transform child = parent.Find( name );
            return child == null ? null : child.gameObject;
        }

        static GameObject CopyInto( Transform holder, GameObject original )
        {
            if( original == null )
            {
                return null;
            }

            // Instantiating with worldPositionStays false keeps the original's local layout
            // relative to the new parent.
            GameObject copy = UnityEngine.Object.Instantiate( original, holder, false );
            copy.name = original.name;  // keep the original name instead of Unity's "(Clone)"
            return copy;
        }

        // Hud.UpdateBlackScreen prefix: for the teleport and home screens (and while such a screen is
        // still held for a living player), point Hud's teleporting field at its original panel for the
        // duration of the call. AfterBlackScreen puts the saved value back.
        internal static void BeforeBlackScreen( Hud hud, Player player )
        {
            // Reset on every call so AfterBlackScreen never writes back a value saved on an
            // earlier frame.
            s_swapped = false;
            try
            {
                // Only the Hud that recorded the original panel is switched; calls from any other
                // instance pass through unchanged.
                if( s_origTeleport == null || s_origTeleportHud != hud )
                {
                    return;
                }

                int wanted = WantedMode( player );
                bool need = wanted == MODE_TELEPORT || wanted == MODE_HOME;
                // Example: the teleport ends, so WantedMode no longer reports it, but the screen
                // hidden for it is still held; the panel stays handed over while that mode is
                // enabled, the player is alive and not teleporting, and the game is not shutting
                // down.
                if( !need && s_hidden && s_hiddenHud == hud && ( s_mode == MODE_TELEPORT || s_mode == MODE_HOME ) )
                {
                    // keep the panel while the screen that started it is still held
                    if( ModeEnabled( s_mode ) && player != null && !player.IsDead() && !player.IsTeleporting()
                        && ( Game.instance == null || !Game.instance.IsShuttingDown() ) )
                    {
                        need = true;
                    }
                }

                if( !need )
                {
                    return;
                }

                GameObject current = s_hudTeleportingProgress.GetValue( hud ) as GameObject;
                // Already the original: nothing to swap, and s_swapped stays false so the postfix
                // does not write back.
                if( current == s_origTeleport )
                {
                    return;
                }

                // Saves whatever Hud held so the postfix can put exactly that value back once the
                // original method has driven the original panel.
                s_swapSaved = current;
                s_hudTeleportingProgress.SetValue( hud, s_origTeleport );
                s_swapped = true;
            }
            catch( Exception exception )
            {
                // A failed write counts as no swap, so the postfix does not write back a
                // half-recorded value.
                s_swapped = false;
                Quiet.Once( "VanillaScreens: teleport panel hand-over", exception );
            }
        }

        internal static void AfterBlackScreen( Hud hud, Player player )
        {
            try
            {
                // Recorded for the debug overlay before the flag is cleared below.
                LastSwapped = s_swapped;
                if( s_swapped )
                {
                    s_swapped = false;
                    s_hudTeleportingProgress.SetValue( hud, s_swapSaved );
                    s_swapSaved = null;
                }
                else if( s_origTeleport != null && s_origTeleportHud == hud && s_origTeleport.activeSelf
                    && s_hudTeleportingProgress.GetValue( hud ) as GameObject != s_origTeleport )
                {
                    // the original panel is not the one Hud drives now -- do not leave it showing
                    s_origTeleport.SetActive( false );
                }

                if( s_hidden && s_hiddenHud != hud )
                {
                    // hidden under another Hud instance
                    Restore();
                }

                int wanted = WantedMode( player );
                // Any handled mode keeps or starts the hiding; graphics are hidden only once, and
                // later frames only update s_mode and the art copy.
                if( wanted != MODE_NONE )
                {
                    if( !s_hidden )
                    {
                        Hide( hud );
                    }

                    s_mode = wanted;
                    // The art copy is shown only for the home screen and is hidden again when the
                    // held mode changes to another handled screen.
                    ShowVanillaArt( hud, wanted == MODE_HOME );
                    return;
                }

                if( !s_hidden )
                {
                    return;
                }

                // No handled mode is wanted but graphics are still hidden, so this decides whether
                // the held screen is over.
                Component vanillaScreen = s_hudLoadingScreen.GetValue( hud ) as Component;
                bool active = vanillaScreen != null && vanillaScreen.gameObject.activeInHierarchy;
                bool closing = player == null || player.IsDead() || player.IsTeleporting()
                    || ( Game.instance != null && Game.instance.IsShuttingDown() );
                // The screen is released when Hud's loading screen is no longer active, the player
                // is gone, dead or teleporting, the game is shutting down, or the held mode was
                // switched off. Example: a player who has just woken keeps the sleep screen until
                // the loading screen closes.
                if( !active || closing || !ModeEnabled( s_mode ) )
                {
                    // Computed before Restore resets s_mode to MODE_NONE; it is true only for a
                    // held death screen that ends with the loading screen still active and no
                    // player yet.
                    bool rollPicture = s_mode == MODE_DEATH && active && player == null;
                    Restore();
                    if( rollPicture )
                    {
                        RerollPicture( hud );
                    }
                }
                else if( s_mode == MODE_HOME )
                {
                    // While the home screen is held, keeps the copy shown and its tip in step with
                    // the live tip.
                    ShowVanillaArt( hud, true );
                }
            }
            catch( Exception exception )
            {
                Quiet.Once( "VanillaScreens: black screen", exception );
                // After any failure all hidden graphics are put back, so an error does not leave
                // Intermission's graphics disabled.
                try
                {
                    Restore();
                }
                catch( Exception )
                {
                }
            }
        }

        // After the death screen, let Intermission pick a fresh picture and tip and rescale the image,
        // so the picture from the moment of death is not shown again.
        static void RerollPicture( Hud hud )
        {
            try
            {
                object image = s_hudLoadingImage.GetValue( hud );
                object tip = s_hudLoadingTip.GetValue( hud );

                // Each call is guarded by its own binding, so a missing tip setter or scaler does
                // not stop the picture change; the scaler runs last, after the new picture is set.
                if( s_imSetLoadingImage != null && image != null )
                {
                    s_imSetLoadingImage.Invoke( null, new object[] { image } );
                }

                if( s_imSetLoadingTip != null && tip != null )
                {
                    s_imSetLoadingTip.Invoke( null, new object[] { tip } );
                }

                if( s_imScaleLerp != null && image != null )
                {
                    s_imScaleLerp.Invoke( null, new object[] { hud, image } );
                }
            }
            catch( Exception exception )
            {
                Quiet.Once( "VanillaScreens: fresh Intermission picture after the death black", exception );
            }
        }

        // Shows or hides the copy of vanilla's loading art; while shown, the copy's tip follows the live tip text.
        static void ShowVanillaArt( Hud hud, bool show )
        {
            // The copy belongs to one Hud; requests from any other instance are ignored.
            if( s_vanillaArt == null || s_vanillaArtHud != hud )
            {
                return;
            }

            // SetActive is called only when the state actually changes.
            if( s_vanillaArt.activeSelf != show )
            {
                s_vanillaArt.SetActive( show );
            }

            if( !show || s_vanillaTipCopy == null || s_tmpTextProp == null )
            {
                return;
            }

            object liveTip = s_hudLoadingTip.GetValue( hud );
            if( liveTip == null )
            {
                return;
            }

            // The copy's tip is written only when the live text is not null and differs, so an
            // unchanged tip costs just two reads per frame.
            string text = s_tmpTextProp.GetValue( liveTip, null ) as string;
            string previous = s_tmpTextProp.GetValue( s_vanillaTipCopy, null ) as string;
            if( text != null && text != previous )
            {
                s_tmpTextProp.SetValue( s_vanillaTipCopy, text, null );
            }
        }

        static void Hide( Hud hud )
        {
            // Nothing is hidden at this point, since AfterBlackScreen calls Hide only when
            // s_hidden is false, so the list starts empty for the new set.
            s_hiddenGraphics.Clear();

            s_hidden = true;
            s_hiddenHud = hud;

            {
                Component screen = s_hudLoadingScreen.GetValue( hud ) as Component;
                Transform panel = hud.m_loadingProgress != null ? hud.m_loadingProgress.transform : null;
                Component image = s_hudLoadingImage.GetValue( hud ) as Component;
                Component tip = s_hudLoadingTip.GetValue( hud ) as Component;
                // The separator is looked up as a direct child named panel_separator of the
                // loading screen component's transform.
                Transform separator = screen != null ? screen.transform.Find( "panel_separator" ) : null;

                // Each of the three is skipped while it still sits under the loading panel, so
                // only pieces that were moved out of it are hidden.
                HideUnder( image != null ? image.transform : null, panel );
                HideUnder( tip != null ? tip.transform : null, panel );
                HideUnder( separator, panel );
            }
        }

        // Disables every enabled graphic under root, unless root sits under the loading panel.
        static void HideUnder( Transform root, Transform loadingPanel )
        {
            if( root == null )
            {
                return;
            }

            // IsChildOf is also true for the panel itself, so the panel as root is left alone too.
            if( loadingPanel != null && root.IsChildOf( loadingPanel ) )
            {
                return;
            }

            // Inactive children are included, so graphics that become active later are covered
            // too. Already disabled components are skipped so that Restore does not enable
            // anything that was off before.
            Behaviour[] behaviours = root.GetComponentsInChildren<Behaviour>( true );
            for( int index = 0; index < behaviours.Length; ++index )
            {
                Behaviour behaviour = behaviours[index];
                if( behaviour == null || !behaviour.enabled )
                {
                    continue;
                }

                if( s_graphicType.IsAssignableFrom( behaviour.GetType() ) )
                {
                    behaviour.enabled = false;
                    s_hiddenGraphics.Add( behaviour );
                }
            }
        }

        internal static void Restore()
        {
            // Destroyed components compare equal to null in Unity and are skipped; each enable is
            // guarded so one failure does not stop the rest.
            for( int index = 0; index < s_hiddenGraphics.Count; ++index )
            {
                Behaviour graphic = s_hiddenGraphics[index];
                if( graphic == null )
                {
                    continue;
                }

                try
                {
                    graphic.enabled = true;
                }
                catch( Exception )
                {
                }
            }

            // All hiding state is reset so the next wanted mode calls Hide again.
            s_hiddenGraphics.Clear();
            s_hidden = false;
            s_hiddenHud = null;
            s_mode = MODE_NONE;

            try
            {
                // The art copy is hidden on every restore, so it does not outlive the held screen.
                if( s_vanillaArt != null && s_vanillaArt.activeSelf )
                {
                    s_vanillaArt.SetActive( false );
                }
            }
            catch( Exception )
            {
            }
        }

        // ---------------------------------------------------------------
        // debug overlay

        internal static bool Hidden { get { return s_hidden; } }
        /// <summary>
        /// Read-only views of the hiding state for the debug overlay.
        /// </summary>
        internal static int HiddenCount { get { return s_hiddenGraphics.Count; } }
        internal static int Mode { get { return s_mode; } }
        /// <summary>
        /// Whether the most recent postfix found a swap in place, set at the start of
        /// AfterBlackScreen.
        /// </summary>
        internal static bool LastSwapped;
        /// <summary>
        /// Reports whether Hud's loading image is enabled, adding a suffix only when the image
        /// still sits under the loading panel.
        /// </summary>
        internal static string PictureState()
        {
            Hud hud = Hud.instance;
            if( hud == null || s_hudLoadingImage == null )
            {
                return "no Hud";
            }

            Behaviour image = s_hudLoadingImage.GetValue( hud ) as Behaviour;
            if( image == null )
            {
                return "no picture";
            }

            // foreign is true when the loading panel is missing or the image lies outside it.
            bool foreign = hud.m_loadingProgress == null || !image.transform.IsChildOf( hud.m_loadingProgress.transform );
            return ( image.enabled ? "drawing" : "hidden" ) + ( foreign ? "" : " (not moved by Intermission)" );
        }
    }

    // Builds the vanilla art copy and records the original teleport panel before Hud.Awake runs.
    // Skipped when Arrow Turn handles every screen.
    [HarmonyPatch( typeof( Hud ), "Awake" )]
    static class Hud_Awake_VanillaScreens
    {
        /// <summary>
        /// Applies the patch only when Setup found Intermission and Arrow Turn does not handle
        /// every screen; it reads the flags Setup sets, so Setup has to run first.
        /// </summary>
        static bool Prepare()
        {
            return VanillaScreens.IntermissionPresent && ( !VanillaScreens.ArrowTurnPresent || !ArrowTurnCfg.HasAllScreens() );
        }

        /// <summary>
        /// Highest priority, so the fields are recorded before any other prefix on Awake runs.
        /// </summary>
        [HarmonyPriority( Priority.First )]
        static void Prefix( Hud __instance )
        {
            VanillaScreens.OnHudAwake( __instance );
        }
    }

    // The teleport panel hand-over goes first; the hiding runs last, after Intermission's own postfix.
    [HarmonyPatch( typeof( Hud ), "UpdateBlackScreen" )]
    static class Hud_UpdateBlackScreen_VanillaScreens
    {
        /// <summary>
        /// Same condition as the Awake patch, so both patches are applied or skipped together.
        /// </summary>
        static bool Prepare()
        {
            return VanillaScreens.IntermissionPresent && ( !VanillaScreens.ArrowTurnPresent || !ArrowTurnCfg.HasAllScreens() );
        }

        /// <summary>
        /// Highest priority, so the original method and later prefixes run with the original
        /// teleport panel already in place.
        /// </summary>
        [HarmonyPriority( Priority.First )]
        static void Prefix( Hud __instance, Player player )
        {
            VanillaScreens.BeforeBlackScreen( __instance, player );
        }

        /// <summary>
        /// Ordered after Intermission's patches and at lowest priority, so the hiding sees the
        /// graphics as Intermission left them this frame, and the swapped field is restored only
        /// after every other postfix has run.
        /// </summary>
        [HarmonyAfter( VanillaScreens.IntermissionGuid )]
        [HarmonyPriority( Priority.Last )]
        static void Postfix( Hud __instance, Player player )
        {
            VanillaScreens.AfterBlackScreen( __instance, player );
        }
    }
}
