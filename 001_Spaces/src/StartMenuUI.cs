/*
 * Decides whether the player sees the welcome/registration panel or the main menu, or is sent
 * straight into a room named by URL parameters. ShowStartOrMainMenu must run as a coroutine. For
 * guests it first sends any registration_key or talritro_token parameter to the platform client,
 * then starts AutoLoginRoutine, which loads and checks the user record and applies the "next"
 * parameter. The static LocalPlayer flags HasLoggedIn and HasFollowedURLParameters carry state
 * across calls, so a URL target is followed only once. Rig change events move the menu between a
 * desktop placement under the rig root and a body-locked VR placement.
 */
using HoloToolkit.Unity;
using Melritec.Spaces.Platform;
using Spaces;
using Spaces.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class StartMenuUI : MonoBehaviour
{
    /// <summary>
    /// Welcome/registration panel; it is hidden in Start and shown only by SwitchToWelcomeRegister.
    /// </summary>
    public GameObject StartWelcomeRegister;
    public GameObject MainMenu;
    
    public void Start()
    {
        // Subscribing first and then checking CurrentRig covers both cases: an existing rig is
        // handled at once, with null event args, and later rigs arrive through the event.
        SpacesRigManager.Instance.rigChanged += OnPlayerRigChanged;
        if (SpacesRigManager.Instance.CurrentRig != null)
        {
            OnPlayerRigChanged(SpacesRigManager.Instance, null);
        }
        // Both panels stay hidden until ShowStartOrMainMenu or one of the switch methods picks
        // one.
        MainMenu.SetActive(false);
        StartWelcomeRegister.SetActive(false);
    }

    private void OnDestroy()
    {
        // The handler is removed only while a manager instance still exists.
        if (SpacesRigManager.Instance != null)
        {
            SpacesRigManager.Instance.rigChanged -= OnPlayerRigChanged;
        }
    }

    /// <summary>
    /// Each URL request is awaited before moving on, and AutoLoginRoutine then runs as its own
    /// coroutine, after the guest data has been applied.
    /// </summary>
    public IEnumerator ShowStartOrMainMenu()
    {
        Debug.Log("ShowStartOrMainMenu");
        if (LocalPlayer.IsGuest)
        {
            Dictionary<string, string> browerParameters = CommandlineURLParameters.GetURLParameters();
            if (browerParameters.TryGetValue("registration_key", out string regCode) && regCode != null && regCode.Length > 0)
            {
                Debug.Log("Found a registration parameter! Let's try to register with it!");

                // The success callback is empty, so the code only waits for the request to finish.
                var req = SpacesPlatformClient.instance.PostFinishRegistration(
                    (msg) => 
                    {
                    },
                    (msg) => { Debug.LogError(msg); },
                    regCode);

                float startTime = Time.time;
                // Waits until the request is done or 10 seconds have passed. If a request takes 12
                // s, the flow goes on at 10 s without its result.
                yield return new WaitUntil(() => req.isDone || Time.time - startTime > 10.0f);
            }

            if (browerParameters.TryGetValue("talritro_token", out string talritroToken) && talritroToken != null && talritroToken.Length > 0)
            {
                Debug.Log("Found talritro_token parameter! Let's try to validate this.");

                var req = SpacesPlatformClient.instance.PostFetchTalritroJwt(
                    (msg) =>
                    {
                        Debug.Log("We got an talriTro JWT!");
                        // A null or empty username from the response becomes "Anonymous".
                        LocalPlayer.Instance.talritro_jwt = msg.talritro_jwt;

                        if (msg.talritro_username != null && msg.talritro_username != "")
                            LocalPlayer.Instance.SetLocalPlayerName(msg.talritro_username);
                        else
                            LocalPlayer.Instance.SetLocalPlayerName("Anonymous");
                    },
                    (msg) => { Debug.LogError(msg); },
                    talritroToken);

                float startTime = Time.time;
                yield return new WaitUntil(() => req.isDone || Time.time - startTime > 10.0f);
            }
        }

        StartCoroutine(AutoLoginRoutine());
    }

    private IEnumerator AutoLoginRoutine()
    {
        Debug.Log("AutoLoginRoutine");
        // Only players who are neither talritro users nor guests load their user record from the
        // backend.
        if (!LocalPlayer.Instance.IsTalritroUser && !LocalPlayer.IsGuest)
        {
            Debug.Log("Loading Userinfos from Spaces Platform Server...");
            var req = LocalPlayer.Instance.FetchAppUpserFromBackend();
            float start_time = Time.time;
            yield return new WaitUntil(() => req.isDone || Time.time - start_time > 10.0f);

            // A 401 logs the player out and returns to the start room. Any other failure shows a
            // 5-second popup, if an InfoPopup exists, and stops with both panels hidden.
            if (req.webRequest.responseCode == 401)
            {
                Debug.LogWarning("Authorization to backend failed - Logging out!");
                SpacesPlatformClient.instance.Logout();
                RoomController.instance.GotoStartroom(false);
                yield break;
            }
            else if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                InfoPopup pop = FindObjectOfType<InfoPopup>();
                if (pop != null)
                    pop.ShowText("Failed to connect to backend servers!", 5);
                yield break;
            }
        }

        // A non-talritro player missing either username or unique_username is sent to
        // registration.
        if (!LocalPlayer.Instance.IsTalritroUser)
            if (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAppUser.username) || string.IsNullOrEmpty(LocalPlayer.Instance.LocalAppUser.unique_username))
            {
                SwitchToWelcomeRegister();
                yield break;
            }

        // A talritro launch is a login of its own: its name and token are kept.
        if (LocalPlayer.IsGuest && !LocalPlayer.HasLoggedIn && !LocalPlayer.Instance.IsTalritroUser)
        {
            Debug.Log("Guest User - force re-login!");
            LocalPlayer.Logout(false);
            SwitchToWelcomeRegister();
            yield break;
        }

        // handle url parameters
        if (LocalPlayer.HasFollowedURLParameters)
        {
            // Once a URL target has been followed, later runs go straight to the main menu and do
            // not enter the same target again.
            Debug.Log("StartMenuUI: Ignoring URL parameters, already followed them.");
            SwitchToMainMenu();
            yield break;
        }
        // Waits for any room load in progress to finish before marking the login and entering a
        // room.
        yield return new WaitUntil(() => RoomController.instance.IsLoading == false);

        Debug.Log("StartMenuUI: PlayerHasLoggedIn");
        LocalPlayer.HasLoggedIn = true;

        Dictionary<string, string> browserParameters = CommandlineURLParameters.GetURLParameters();

        // "workspace" and "location" need an "identifier" parameter. Without it they fall through
        // to the main menu, as do unknown values. The flag is set before each room entry.
        if (browserParameters.TryGetValue("next", out string next))
        {
            Debug.Log("Found next parameter in URL: " + next);
            if (next != null && next.Length > 0)
            {
                // Example: next=location&identifier=abc calls EnterLocation("abc", true, null,
                // false) and ends without showing the main menu.
                switch (next)
                {
                    case "workspace":
                        if (browserParameters.TryGetValue("identifier", out string workspaceIdentifier))
                        {
                            LocalPlayer.HasFollowedURLParameters = true;
                            RoomController.instance.EnterWorkspace(workspaceIdentifier, null, true);
                            yield break;
                        }
                        break;
                    case "location":
                        if (browserParameters.TryGetValue("identifier", out string locationIdentifier))
                        {
                            LocalPlayer.HasFollowedURLParameters = true;
                            RoomController.instance.EnterLocation(locationIdentifier, true, null, false);
                            yield break;
                        }
                        break;
                    case "campus":
                        LocalPlayer.HasFollowedURLParameters = true;
                        RoomController.instance.EnterCampus(null);
                        yield break;
                    case "expo":
                        LocalPlayer.HasFollowedURLParameters = true;
                        RoomController.instance.EnterCampus("TeleportStationInsel2_Messe");
                        yield break;
                    case "events":
                        LocalPlayer.HasFollowedURLParameters = true;
                        RoomController.instance.EnterCampus("TeleportStationInsel3_Event");
                        yield break;
                    default:
                        Debug.Log("No valid next parameter found.");
                        break;
                }
            }
        }

        SwitchToMainMenu();
    }

    private void OnPlayerRigChanged(object sender, SpacesRigManagerBase.RigChangedEventArgs e)
    {
        // The event args are not read; any rig type other than VR is treated as desktop.
        if (SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR)
        {
            OnSwitchToVR();
        }
        else
        {
            OnSwitchToDesktop();
        }
    }

    public void OnSwitchToDesktop()
    {
        // On desktop the menu becomes a child of the rig root, 1.7 up and 1.25 forward with no
        // rotation, and DesktopSolver drives it instead of SolverBodyLock.
        this.transform.parent = SpacesPlayerRig.Instance.Root;
        this.transform.localPosition = new Vector3(0, 1.7f, 1.25f);
        this.transform.localRotation = Quaternion.identity;
        GetComponent<SolverBodyLock>().enabled = false;
        GetComponent<DesktopSolver>().enabled = true;
    }

    public void OnSwitchToVR()
    {
        // In VR the menu is detached into world space and body-locked 2 units ahead.
        this.transform.parent = null;
        GetComponent<SolverBodyLock>().enabled = true;
        GetComponent<DesktopSolver>().enabled = false;
        GetComponent<SolverBodyLock>().offset = new Vector3(0f, 0f, 2f);
    }

    public void SwitchToMainMenu()
    {
        Debug.Log("SwitchToMainMenu");
        // Showing the main menu also marks the player as logged in, including on the early-return
        // path for URL targets already followed.
        LocalPlayer.HasLoggedIn = true;
        StartWelcomeRegister.SetActive(false);
        MainMenu.SetActive(true);
    }

    public void OpenMainMenu()
    {
        Debug.Log("OpenMainMenu");
        // Open, Close and Toggle change only MainMenu and leave the welcome panel as it is.
        MainMenu.SetActive(true);
    }

    public void SwitchToWelcomeRegister()
    {
        Debug.Log("SwitchToWelcomeRegister");
        StartWelcomeRegister.SetActive(true);
        MainMenu.SetActive(false);

        // StartWelcomeRegister must carry a WelcomeUI component; its login screen is refreshed
        // after the panel is activated.
        StartWelcomeRegister.GetComponent<WelcomeUI>().UpdateLoginScreen();
    }

    public void CloseMainMenu()
    {
        Debug.Log("CloseMainMenu");
        MainMenu.SetActive(false);
    }

    public void ToggleMainMenu()
    {
        Debug.Log("ToggleMainMenu");
        MainMenu.SetActive(!MainMenu.activeSelf);
    }
}
