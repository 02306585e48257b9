/*
 * Builds the app's object tree in code instead of loading a scene file. It first configures the
 * Parse client and an optional fixed GPS position from environment variables. It then adds the
 * manager components to one root object and builds a toolbar object. Fill walks each component's
 * unset public reference fields by reflection: screens and prefab fields get one cached template
 * per type, and every other field gets a new named child that is filled in turn. Each Fill ends
 * with Dress, which adds the extras particular types need, such as token buttons and text states.
 * Program calls Build once, before the first Tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Parse;

/// <summary>
/// The engine's part of DIVR's scene: builds the objects the scene holds, screens as templates (prefabs),
/// and sets the values the scene sets. Settings: PARSE_SERVER_URL, PARSE_APP_ID, DIVR_GPS ("lat,lon").
/// </summary>
public class Scene
{
    /// <summary>
    /// Number of certification levels, the same as the six texts under CertificationText; Build
    /// sizes the toolbar's flag sprites with it.
    /// </summary>
    public const int CertLevels = 6;
    /// <summary>
    /// How many image buttons Dress places under each ProfileImageManager's private panel.
    /// </summary>
    public const int PrivateSlots = 10;

    /// <summary>
    /// Text for LocalizedString fields, keyed by field name; a field that is not listed shows its
    /// own name, so a field called AboutTitle would read "AboutTitle".
    /// </summary>
    private static readonly Dictionary<string, string> s_texts = new Dictionary<string, string>
    {
        { "MissingInfoText", "Please enter your email and password." },
        { "LoginFailedText", "Your email or password didn't match." },
        { "CreationFailedText", "We couldn't create your account, is the email already used?" },
        { "InvalidEmailText", "Please use a valid email address." },
        { "ReportTitle", "Report Diver" },
        { "ReportMessage", "This diver will be reported for inappropriate content. Hide them as well?" },
        { "HideTitle", "Hide User" },
        { "HideMessage", "Hide this diver? You won't see them again." },
    };

    /// <summary>
    /// State texts for LocalizedTextState objects, keyed by field name; the array position is the
    /// state index, so for OnlineStatusText, state 1 is "Online".
    /// </summary>
    private static readonly Dictionary<string, string[]> s_states = new Dictionary<string, string[]>
    {
        { "CertificationText", new[] { "Not certified", "Open Water", "Advanced Open Water", "Rescue Diver", "Divemaster", "Instructor" } },
        { "OKBeforeChatExplanation", new[] { "Say OK to chat", "You can chat", "Verify your account to chat" } },
        { "OnlineStatusText", new[] { "Connecting", "Online", "Offline" } },
        { "BottomPanelText", new[] { "Invite your dive buddies to unlock your area.", "Create an account to unlock your area." } },
    };

    /// <summary>
    /// One template per type; Template stores the entry before filling it, so a template whose
    /// fields lead back to its own type gets the cached object instead of recursing without end.
    /// </summary>
    private readonly Dictionary<Type, Component> m_templates = new Dictionary<Type, Component>();

    public GameObject Root { get; private set; }
    public Toolbar Toolbar { get; private set; }

    public static Scene Build()
    {
        ParseClient.Initialize(Setting("PARSE_APP_ID", "divr"), Setting("PARSE_SERVER_URL", "http://127.0.0.1:1337/parse"));
        // With DIVR_GPS unset, splitting the empty string gives one part, so no position is set;
        // "12.5,-3.25" gives two parts; three or more parts are ignored, and a part that is not a
        // number makes float.Parse throw.
        string[] gps = Setting("DIVR_GPS", string.Empty).Split(',');
        if (gps.Length == 2)
        {
            // The invariant culture makes "." the decimal point whatever the machine's locale is.
            Input.location.SetPosition(float.Parse(gps[0], CultureInfo.InvariantCulture), float.Parse(gps[1], CultureInfo.InvariantCulture));
        }

        var scene = new Scene();
        scene.Root = new GameObject("DIVR");
        foreach (Type type in new[] { typeof(Server), typeof(User), typeof(SocketManager), typeof(StoreManager), typeof(InteractionHelper),
            typeof(CitySearch), typeof(BelmelorAdManager), typeof(ChatPushManager) })
        {
            // The managers live together on the root object and are added in the order listed.
            scene.Root.AddComponent(type);
        }

        var toolbarObject = new GameObject("Toolbar");
        toolbarObject.AddComponent<AudioSource>();
        toolbarObject.AddComponent<MessageManager>();
        Toolbar toolbar = toolbarObject.AddComponent<Toolbar>();
        scene.Toolbar = toolbar;
        // One sprite per flag index, from 0 to FirstScubaFlag + 12 - 1; if FirstScubaFlag were 4,
        // there would be 16 sprites named flag0 to flag15.
        toolbar.Flags = new Sprite[toolbar.FirstScubaFlag + CertLevels * 2];
        for (int i = 0; i < toolbar.Flags.Length; i++)
        {
            toolbar.Flags[i] = new Sprite("flag" + i);
        }
        // Getting the template also fills it, so the whole search grid tree exists before the
        // toolbar is filled.
        toolbar.DefaultState = scene.Template<SearchGrid>();
        // The settings menu is a real child of the toolbar rather than a template; Fill skips
        // fields that already hold a value, so it keeps this object instead of the shared template
        // a field ending in Prefab would get.
        toolbar.SettingsMenuPrefab = (SettingsMenu)scene.Child(toolbarObject, "SettingsMenu", typeof(SettingsMenu));
        toolbar.SettingsMenuPrefab.DestroyWhenUnreferenced = false;
        scene.Fill(toolbar.SettingsMenuPrefab);
        scene.Fill(toolbar);
        return scene;
    }

    /// <summary>
    /// An unset variable gives the default; a variable that is set, even to an empty string, wins.
    /// </summary>
    private static string Setting(string name, string defaultValue)
    {
        return Environment.GetEnvironmentVariable(name) ?? defaultValue;
    }

    public T Template<T>() where T : Component
    {
        return (T)Template(typeof(T));
    }

    // A prefab: an object outside the scene that Instantiate copies
    public Component Template(Type type)
    {
        Component component;
        // The first request builds and fills the template; later requests for the same type return
        // that same object.
        if (!m_templates.TryGetValue(type, out component))
        {
            component = NewTemplate(type);
            m_templates[type] = component;
            Fill(component);
        }
        return component;
    }

    /// <summary>
    /// Makes an uncached, unfilled template; MakePrefab takes it out of the scene, so it serves
    /// only as a source for Instantiate.
    /// </summary>
    private Component NewTemplate(Type type)
    {
        var go = new GameObject(type.Name);
        Engine.MakePrefab(go);
        return Setup(go.AddComponent(type));
    }

    /// <summary>
    /// Builds parent/&lt;name&gt;Panel/&lt;name&gt;; for example, Child(toolbar, "SettingsMenu",
    /// ...) gives Toolbar/SettingsMenuPanel/SettingsMenu.
    /// </summary>
    public Component Child(GameObject parent, string name, Type type)
    {
        var panel = new GameObject(name + "Panel");
        panel.transform.SetParent(parent.transform);
        var go = new GameObject(name);
        go.transform.SetParent(panel.transform);
        if (typeof(Transform).IsAssignableFrom(type))
        {
            // For Transform types no component is added; the caller gets the plain object's
            // transform.
            return go.transform;
        }
        if (typeof(Selectable).IsAssignableFrom(type) || type == typeof(LocalizedTextState))
        {
            // Selectables get an Image, and LocalizedTextState gets a Text, before the requested
            // component is added.
            go.AddComponent(type == typeof(LocalizedTextState) ? typeof(Text) : typeof(Image));
        }
        return Setup(go.AddComponent(type));
    }

    // Fills the public fields a scene would set: screens and prefabs point at templates, the rest at new children
    public void Fill(Component component)
    {
        // Only public instance fields are set; properties and non-public fields are left alone.
        foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            Type type = field.FieldType;
            // Skips fields that already hold a value and fields that hold neither a component nor
            // a GameObject, such as strings and numbers.
            if (field.GetValue(component) != null || !(typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)))
            {
                continue;
            }

            object value;
            if (field.Name == "OtherTextNode")
            {
                // An OtherTextNode field gets the AppTextNode template whatever its declared type
                // is.
                value = Template(typeof(AppTextNode));
            }
            else if (field.Name == "ThumbnailCropper")
            {
                // Each ThumbnailCropper field gets its own uncached cropper of 150 by 200, so the
                // cached ImageCropper template keeps its own size.
                var cropper = (ImageCropper)NewTemplate(typeof(ImageCropper));
                Fill(cropper);
                cropper.Width = 150;
                cropper.Height = 200;
                value = cropper;
            }
            else if (typeof(UIState).IsAssignableFrom(type) || field.Name.EndsWith("Prefab") || field.Name.EndsWith("TextNode"))
            {
                // Screens and fields ending in Prefab or TextNode share one template per type; a
                // UILoginState field gets the DIVRLogin template instead.
                value = Template(type == typeof(UILoginState) ? typeof(DIVRLogin) : type);
            }
            else if (type == typeof(GameObject))
            {
                // A GameObject field gets a bare child with no components.
                value = ((Transform)Child(component.gameObject, field.Name, typeof(Transform))).gameObject;
            }
            else
            {
                // A UILoadingScreen field gets a LoadingScreen child. Each child is filled
                // recursively, so nested UI is built depth first.
                value = Child(component.gameObject, field.Name, type == typeof(UILoadingScreen) ? typeof(LoadingScreen) : type);
                if (value is LocalizedString)
                {
                    ((LocalizedString)value).Text = s_texts.ContainsKey(field.Name) ? s_texts[field.Name] : field.Name;
                }
                if (value is LocalizedTextState)
                {
                    // Children holding a LocalizedTextState also get their states, keyed by the
                    // field's name.
                    SetStates(((Component)value).gameObject, field.Name);
                }
                Fill((Component)value);
            }
            field.SetValue(component, value);
        }
        // Dress runs after every field is set, because it reads them, for example the search
        // grid's LoadMoreUsersPanel.
        Dress(component);
    }

    private static void SetStates(GameObject target, string key)
    {
        LocalizedTextState state = target.GetComponent<LocalizedTextState>() ?? target.AddComponent<LocalizedTextState>();
        // A key that is not listed gets three states: "Foo" gives "Foo", "Foo 1" and "Foo 2". Each
        // state is a LocalizedString on its own child, named Foo0, Foo1 and so on.
        string[] texts = s_states.ContainsKey(key) ? s_states[key] : new[] { key, key + " 1", key + " 2" };
        state.States = new LocalizedString[texts.Length];
        for (int i = 0; i < texts.Length; i++)
        {
            var go = new GameObject(key + i);
            go.transform.SetParent(target.transform);
            state.States[i] = go.AddComponent<LocalizedString>();
            state.States[i].Text = texts[i];
        }
    }

    private static Component Setup(Component component)
    {
        // The screen the search grid shows by itself (it has no manager) fades in without an AlphaControl
        if (component is UIState && !(component is NeedUsersScreen))
        {
            // Every other UIState gets the AlphaControl when its template or child is created.
            component.gameObject.AddComponent<AlphaControl>();
        }
        return component;
    }

    private void TokenButton(Component owner, string itemID, int cost)
    {
        // Uses the owner itself if it is a TokenButton; otherwise it adds a TokenButton child. The
        // item and cost are set before Fill.
        TokenButton button = owner as TokenButton ?? (TokenButton)Child(owner.gameObject, "TokenButton", typeof(TokenButton));
        button.ItemID = itemID;
        button.TokenCost = cost;
        Fill(button);
    }

    // The values the scene sets on particular objects
    private void Dress(Component component)
    {
        if (component is SearchGrid)
        {
            var grid = (SearchGrid)component;
            // Loading more users costs 3 tokens.
            TokenButton(grid.LoadMoreUsersPanel, "MoreUsers", 3);
            var refresher = grid.GridWindow.gameObject.AddComponent<ScreenRefresher>();
            // The refresh indicator is a bare object under the grid window, next to the refresher.
            refresher.RefreshIndicator = ((Transform)Child(grid.GridWindow.gameObject, "RefreshIndicator", typeof(Transform))).gameObject;
        }
        else if (component is ProfileViewer)
        {
            var viewer = (ProfileViewer)component;
            SetStates(viewer.CertificationText.gameObject, "CertificationText");
            viewer.CertificationText.GetComponent<LocalizedTextState>().FadeTime = 0; // the viewer adds "~N dives" right after the change
            // The schedule parent gets an Image.
            viewer.ScheduleParent.gameObject.AddComponent<Image>();
            TokenButton(viewer, "Favorite", 1);
        }
        else if (component is ProfileEditor)
        {
            SetStates(((ProfileEditor)component).CertificationLabel.gameObject, "CertificationText");
        }
        else if (component is NeedUsersScreen)
        {
            SetStates(((NeedUsersScreen)component).BottomPanelText.gameObject, "BottomPanelText");
        }
        else if (component is ChatWindow)
        {
            // The chat window's own object gets a LocalizedString holding the saved-chat message.
            component.gameObject.AddComponent<LocalizedString>().Text = "I saved our chat!";
            TokenButton(((ChatWindow)component).SaveMessageButton, "SaveChat", 1);
        }
        else if (component is AddProfileImageButton)
        {
            TokenButton(((AddProfileImageButton)component).Tokens, "PicSlot", 2);
        }
        else if (component is ProfileImageManager)
        {
            // The slots the scene holds under the private panel, enough for a diver's pictures
            var manager = (ProfileImageManager)component;
            for (int i = 0; i < PrivateSlots; i++)
            {
                // Each filled ProfileImageManager gets ten copies of its button prefab, parented
                // under its private panel; the prefab template itself stays outside the scene.
                UnityEngine.Object.Instantiate(manager.ImageButtonPrefab).transform.SetParent(manager.PrivatePanel);
            }
        }
        else if (component is ImageCropper)
        {
            // Every filled ImageCropper gets a Canvas, including the separate ThumbnailCropper
            // copies.
            component.gameObject.AddComponent<Canvas>();
        }
        else if (component is FlagSetter && component.gameObject.GetComponent<Button>() == null)
        {
            // A Button is added only if the object has none yet.
            component.gameObject.AddComponent<Button>();
        }
        else if (component is MultiPartLogin)
        {
            var login = (MultiPartLogin)component;
            // Each of the two panels gets its own input field child.
            Child(login.UsernamePanel.gameObject, "UsernameField", typeof(InputField));
            Child(login.PasswordPanel.gameObject, "PasswordField", typeof(InputField));
            // Only the first panel shows at the start
            login.UsernamePanel.gameObject.SetActive(false);
            // The username and password panels start hidden.
            login.PasswordPanel.gameObject.SetActive(false);
        }
        else if (component is IAPMenu)
        {
            ((IAPMenu)component).SalePanel.gameObject.SetActive(false);
            foreach (string sku in new[] { "tokens_10", "tokens_50" })
            {
                // One purchase button for each SKU, named after the SKU.
                var button = (IAPButton)Child(component.gameObject, sku, typeof(IAPButton));
                button.SKU = sku;
                var label = (Text)Child(button.gameObject, "Label", typeof(Text));
                // The label text is a format string with two placeholders.
                label.gameObject.AddComponent<LocalizedString>().Text = "{0} tokens for {1}";
            }
        }
    }
}
