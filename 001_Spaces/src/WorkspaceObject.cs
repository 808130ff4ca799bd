/*
 * Holds the networked state of one object placed in a workspace: a medium, a built-in, a drawn
 * line or a sticky note. Each networked property has a change callback that pushes the new value
 * to a sibling component such as PortalSettings, LinkButtonSettings, MediaWallContentManager or
 * ModifiableObject. Spawned applies the same values once, because the spawn state raises no
 * callbacks. Objects with a nonzero id register with WorkspaceController on spawn or on an id
 * change, and unregister on despawn. GetProperties takes a snapshot of networked state and
 * transform as a WorkspaceObjectProperties, whose Equals compares two snapshots with small
 * tolerances for transforms.
 */
using System.Linq;
using Fusion;
using Melritec.Spaces;
using Spaces;
using UnityEngine;
using UnityEngine.Scripting;
using Newtonsoft.Json;
using System.Collections.Generic;

[System.Serializable]
public class WorkspaceObject : NetworkBehaviour, IStateAuthorityChanged
{
	/// <summary>
	/// Declaration order fixes each member's underlying value, from 0 for MediaObject through 4 for
	/// StickyNote, so inserting or reordering members changes those numbers.
	/// </summary>
	[JsonConverter(typeof(EnumAsIntConverter))]
	public enum WorkspaceObjectType
	{
		MediaObject,
		BuiltIn,
		DrawLine2D,
		DrawLine3D,
		StickyNote
	};

	[Networked, HideInInspector] public NetworkBool isPersisted { get; set; }
	/// <summary>
	/// The name holds at most 32 characters. When it is empty, GetWorkspaceObjectName falls back to
	/// the GameObject's name.
	/// </summary>
	[Networked(OnChanged = nameof(WorkspaceObjectNameChanged)), HideInInspector] public NetworkString<_32> workspaceObjectName { get; set; }
	[Networked(OnChanged = nameof(WorkspaceObjectIdChanged))] public uint workspaceObjectId { get; set; }
	[Networked(OnChanged = nameof(MediumIdChanged)), HideInInspector] public NetworkString<_32> mediaObjectId { get; set; }
	[Networked(OnChanged = nameof(MediumTypeChanged)), HideInInspector] public MediaController.MediaType mediaObjectType { get; set; }
	/// <summary>
	/// Defaults to one, so an object spawned without an explicit scale keeps unit size when Spawned
	/// copies this value onto the transform.
	/// </summary>
	[Networked(OnChanged = nameof(MediumScaleChanged)), HideInInspector] public Vector3 mediaObjectScale { get; set; } = Vector3.one;
	[Networked(OnChanged = nameof(ColorChanged)), HideInInspector] public Color color { get; set; }
	[Networked(OnChanged = nameof(HasColorPropertyChanged)), HideInInspector] public NetworkBool hasColorProperty { get; set; }
	[Networked(OnChanged = nameof(MediumInteractabilityChanged)), HideInInspector] public NetworkBool mediumIsInteractable { get; set; }
	[Networked(OnChanged = nameof(WorkspaceObjectTypeChanged)), HideInInspector] public WorkspaceObjectType workspaceObjectType { get; set; }
	/// <summary>
	/// The default radius of 20 matches the default in WorkspaceObjectProperties.
	/// </summary>
	[Networked(OnChanged = nameof(MediaWallActivationRadiusChanged))] public float mediaWallActivationRadius { get; set; } = 20;
    /// <summary>
    /// Holds a JSON string array in at most 512 characters; items of a longer list that do not fit
    /// are left out, so keep lists short.
    /// </summary>
    [Networked(OnChanged = nameof(MediaWallImageIdsChanged))] public NetworkString<_512> mediaWallImageIdsJson { get; set; }
    /// <summary>
    /// Takes the URL list written by SerializeStringArray, which uses the same 512-character
    /// cutting as the image id list.
    /// </summary>
    [Networked(OnChanged = nameof(MediaWallURLsChanged))] public NetworkString<_512> mediaWallURLsJson { get; set; }
    [Networked(OnChanged = nameof(PortalWSIdentifierChanged))] public NetworkString<_64> portalWSIdentifierNet { get; set; }
    [Networked(OnChanged = nameof(PortalTitleChanged))] public NetworkString<_64> portalTitleNet { get; set; }
    /// <summary>
    /// Defaults to true, matching the portalAllowPublicAccess default in WorkspaceObjectProperties.
    /// </summary>
    [Networked(OnChanged = nameof(PortalAllowPublicAccessChanged))] public NetworkBool portalAllowPublicAccessNet { get; set; } = true;
    [Networked(OnChanged = nameof(TextFieldContentChanged))] public NetworkString<_64> textFieldContentNet { get; set; }
    [Networked(OnChanged = nameof(LinkChanged))] public NetworkString<_64> linkNet { get; set; }

    /// <summary>
    /// Each read parses the JSON again and returns a new array, so editing its elements leaves the
    /// networked value unchanged. Assign a whole array to update it.
    /// </summary>
    public string[] mediaWallImageIds
    {
        get { return DeserializeStringArray(mediaWallImageIdsJson.ToString()); }
        set { mediaWallImageIdsJson = SerializeStringArray(value); }
    }

    public string[] mediaWallURLs
    {
        get { return DeserializeStringArray(mediaWallURLsJson.ToString()); }
        set { mediaWallURLsJson = SerializeStringArray(value); }
    }

    /// <summary>
    /// The portal, text field and link properties below are plain string views over networked
    /// fields of at most 64 characters each.
    /// </summary>
    public string portalWSIdentifier
    {
        get { return portalWSIdentifierNet.ToString(); }
        set { portalWSIdentifierNet = value; }
    }

    public string portalTitle
    {
        get { return portalTitleNet.ToString(); }
        set { portalTitleNet = value; }
    }

    public bool portalAllowPublicAccess
    {
        get { return portalAllowPublicAccessNet; }
        set { portalAllowPublicAccessNet = value; }
    }

    public string textFieldContent
    {
        get { return textFieldContentNet.ToString(); }
        set { textFieldContentNet = value; }
    }

    public string link
    {
        get { return linkNet.ToString(); }
        set { linkNet = value; }
    }

    /// <summary>
    /// A null or empty array becomes the empty string, which DeserializeStringArray reads back as
    /// an empty array.
    /// </summary>
    private string SerializeStringArray(string[] array)
    {
        if (array == null || array.Length == 0) return "";
        // The last items are left out until the list fits the 512 networked characters, as a
        // list cut off there would read back empty.
        string json = JsonConvert.SerializeObject(array);
        // Each pass drops one more item from the end and serializes again. Ten plain 60-character
        // ids give 631 characters, nine give 568 and eight give 505, which fits, so count ends at
        // 8. A single item too long to fit ends with count 0 and "[]".
        int count = array.Length;
        while (json.Length > 512)
            json = JsonConvert.SerializeObject(array.Take(--count).ToArray());
        if (count < array.Length)
            Debug.LogWarning($"Only {count} of {array.Length} items fit the networked list; the rest are not kept.", this);
        return json;
    }

    private string[] DeserializeStringArray(string json)
    {
        // Empty input and any parse failure both return an empty array, so a bad networked value
        // never throws from the getters.
        if (string.IsNullOrEmpty(json)) return new string[0];

        try
        {
            return JsonConvert.DeserializeObject<string[]>(json);
        }
        catch
        {
            return new string[0];
        }
    }

    /// <summary>
    /// Shown while a medium loads and destroyed once it loads. DisplayColorChangesRoutine waits for
    /// this field to read as null before applying colour.
    /// </summary>
    [SerializeField] private GameObject loadingIndicator;

	/// <summary>
	/// Invoked from MediumInteractabilityChanged with the new interactability value.
	/// </summary>
	public System.Action<bool> OnInteractabilityChanged { get; internal set; }
    /// <summary>
    /// Set in Spawned. SetColor does nothing until then.
    /// </summary>
    bool spawnedCalled = false;

    #region GetProperties
    /// <summary>
    /// Captures the current networked values and transform, plus draw data for line types or note
    /// data for sticky notes. The id is replaced by SpacesNetworkIdentity.netId when that component
    /// is present.
    /// </summary>
    public WorkspaceObjectProperties GetProperties()
	{
		WorkspaceObjectProperties workspaceObjectProperties = new WorkspaceObjectProperties
		{
			name = GetWorkspaceObjectName(),
			id = workspaceObjectId,
			type = workspaceObjectType,
			identifier = mediaObjectId.ToString(),
			mediumType = mediaObjectType,
			position = transform.position,
			rotation = transform.rotation,
			scale = transform.localScale,
			color = color,
			hasColorProperty = hasColorProperty,
			isInteractable = mediumIsInteractable,
            activationRadius = mediaWallActivationRadius,
			mediaWallImageIds = mediaWallImageIds,
			mediaWallURLs = mediaWallURLs,
            portalWSIdentifier = portalWSIdentifier,
            portalTitle = portalTitle,
            portalAllowPublicAccess = portalAllowPublicAccess,
            textFieldContent = textFieldContent,
            link = link
        };

		// in case of draw 
		if (workspaceObjectType == WorkspaceObjectType.DrawLine2D ||
			workspaceObjectType == WorkspaceObjectType.DrawLine3D)
		{
			workspaceObjectProperties.drawProperties = GetDrawProperties(this);
		}

		if (workspaceObjectType == WorkspaceObjectType.StickyNote)
		{
			workspaceObjectProperties.noteProperties = GetStickyNoteProperties(this);
		}

		SpacesNetworkIdentity spacesNetworkIdentity = GetComponent<SpacesNetworkIdentity>();
		if (spacesNetworkIdentity != null)
		{
			workspaceObjectProperties.id = spacesNetworkIdentity.netId;
		}

        return workspaceObjectProperties;
    }
	#endregion

	#region Networking

	public override void Spawned()
	{
        spawnedCalled = true;
		if (!string.IsNullOrEmpty(workspaceObjectName.ToString()))
		{
			gameObject.name = workspaceObjectName.ToString();
		}
		//inherit scale from loaded asset/medium before it is saved
		if (transform.localScale != mediaObjectScale)
		{
			transform.localScale = mediaObjectScale;
		}

		//update movable interactability
		GetComponent<ModifiableObject>()?.InteractabilityChanged(mediumIsInteractable);

		// the spawn state raises no change callbacks: media, colour, portal, link and wall settings
		if (!string.IsNullOrEmpty(mediaObjectId.ToString()))
			LoadMedium();
		if (hasColorProperty)
			DisplayColorChanges();
		if (TryGetComponent(out PortalSettings portalSettings))
		{
			portalSettings.RefreshIdentifier();
			portalSettings.RefresNameVisuals();
			portalSettings.RefreshAllowPublicAccess();
		}
		if (TryGetComponent(out LinkButtonSettings linkButtonSettings))
		{
			linkButtonSettings.RefreshButtonTextVisuals();
			linkButtonSettings.UpdateURL();
		}
		if (TryGetComponent(out MediaWallContentManager mediaWallContentManager))
			mediaWallContentManager.ActivationRadius = mediaWallActivationRadius;

		// register object only if it has an id
		if (workspaceObjectId != 0)
		{
			WorkspaceController.Instance.RegisterWorkspaceObject(this);
		}
	}

	/// <summary>
	/// Registers on every id change and skips the nonzero-id check that Spawned applies.
	/// </summary>
	[PreserveAttribute]
	protected static void WorkspaceObjectIdChanged(Changed<WorkspaceObject> changed)
	{
        Debug.Log($"WorkspaceObjectIdChanged");
		WorkspaceController.Instance.RegisterWorkspaceObject(changed.Behaviour);
	}

	/// <summary>
	/// Unregisters whatever the id is, including objects that Spawned skipped because their id was
	/// 0.
	/// </summary>
	public override void Despawned(NetworkRunner runner, bool hasState)
	{
		WorkspaceController.Instance.UnregisterWorkspaceObject(this);
	}

	public void StateAuthorityChanged()
	{
		// Forwards the authority change to ModifiableObject when one is attached; otherwise
		// nothing happens.
		if (TryGetComponent(out Melritec.Spaces.ModifiableObject modifiableObject))
		{
			modifiableObject.StateAuthorityChanged();
		}
	}
    #endregion

    #region Change Detection
    /// <summary>
    /// These static callbacks are named by string in the Networked attributes and receive the
    /// changed behaviour. Preserve keeps Unity's code stripping from removing them.
    /// </summary>
    [PreserveAttribute]
	protected static void WorkspaceObjectNameChanged(Changed<WorkspaceObject> changed)
	{
		Debug.Log($"WorkspaceObjectNameChanged to: {changed.Behaviour.workspaceObjectName.ToString()}");
		changed.Behaviour.gameObject.name = changed.Behaviour.workspaceObjectName.ToString();
	}

	[PreserveAttribute]
	protected static void WorkspaceObjectTypeChanged(Changed<WorkspaceObject> changed)
	{
		Debug.Log($"WorkspaceObjectTypeChanged");
	}

	[PreserveAttribute]
	protected static void MediumIdChanged(Changed<WorkspaceObject> changed)
	{
		changed.Behaviour.LoadMedium();
	}

	/// <summary>
	/// Shows the loading indicator, then asks MediaController to load. Success destroys the
	/// indicator, which ends any wait in DisplayColorChangesRoutine. Failure only logs and leaves
	/// the indicator active, so a pending colour change waits out its 10-second limit.
	/// </summary>
	private void LoadMedium()
	{
		if (loadingIndicator != null)
			loadingIndicator.SetActive(true);

        MediaController.Instance.LoadMediaContentForWorkspaceObject(this, () =>
        {
            if (loadingIndicator != null)
                Destroy(loadingIndicator);
        }, () =>
        {
            Debug.LogError("Loading failed, abort", this);
        });
	}

	[PreserveAttribute]
	protected static void MediumTypeChanged(Changed<WorkspaceObject> changed)
	{
		Debug.Log($"MediumTypeChanged to: {changed.Behaviour.mediaObjectType.ToString()}");
	}

	[PreserveAttribute]
	protected static void MediumScaleChanged(Changed<WorkspaceObject> changed)
	{
		// Writes the scale only when it differs, the same check Spawned makes.
		if (changed.Behaviour.transform.localScale != changed.Behaviour.mediaObjectScale)
		{
			changed.Behaviour.transform.localScale = changed.Behaviour.mediaObjectScale;
		}
	}

	[PreserveAttribute]
	protected static void MediaWallActivationRadiusChanged(Changed<WorkspaceObject> changed)
	{
		if (changed.Behaviour.TryGetComponent(out MediaWallContentManager mediaWallContentManager))
		{
			mediaWallContentManager.ActivationRadius = changed.Behaviour.mediaWallActivationRadius;
		}
	}

	/// <summary>
	/// Clients with state authority skip the reload here. Only the others fetch wall content for
	/// the new list.
	/// </summary>
	[PreserveAttribute]
	protected static void MediaWallImageIdsChanged(Changed<WorkspaceObject> changed)
	{
        if (changed.Behaviour.TryGetComponent(out MediaWallContentManager mediaWallContentManager))
        {
            if (!changed.Behaviour.Object.HasStateAuthority)
            {
				// if we do not have state authority, we need to fetch all the local content for this wall
				mediaWallContentManager.UpdateContentLocal();
            }
        }
    }

	[PreserveAttribute]
	protected static void MediaWallURLsChanged(Changed<WorkspaceObject> changed)
	{
        if (changed.Behaviour.TryGetComponent(out MediaWallContentManager mediaWallContentManager))
        {
            if (!changed.Behaviour.Object.HasStateAuthority)
            {
                // if we do not have state authority, we need to fetch all the local content for this wall
				mediaWallContentManager.UpdateContentLocal();
            }
        }
    }

    [PreserveAttribute]
    protected static void PortalWSIdentifierChanged(Changed<WorkspaceObject> changed)
	{
		// Each portal field has its own refresh on PortalSettings, and Spawned calls all three
		// once.
		if (changed.Behaviour.TryGetComponent<PortalSettings>(out var portalSettings))
		{
			portalSettings.RefreshIdentifier();
        }
	}

	[PreserveAttribute]
	protected static void PortalTitleChanged(Changed<WorkspaceObject> changed)
	{
		if (changed.Behaviour.TryGetComponent<PortalSettings>(out var portalSettings))
		{
			portalSettings.RefresNameVisuals();
        }
	}

	[PreserveAttribute]
	protected static void PortalAllowPublicAccessChanged(Changed<WorkspaceObject> changed)
	{
        if (changed.Behaviour.TryGetComponent<PortalSettings>(out var portalSettings))
		{
			portalSettings.RefreshAllowPublicAccess();
        }
    }

    [PreserveAttribute]
    protected static void TextFieldContentChanged(Changed<WorkspaceObject> changed)
    {
        // The text field content and the link both feed LinkButtonSettings: one refreshes the
        // button text, the other the URL.
        if (changed.Behaviour.TryGetComponent<LinkButtonSettings>(out var linkButtonSettings))
        {
            linkButtonSettings.RefreshButtonTextVisuals();
        }
    }

    [PreserveAttribute]
    protected static void LinkChanged(Changed<WorkspaceObject> changed)
    {
        if (changed.Behaviour.TryGetComponent<LinkButtonSettings>(out var linkButtonSettings))
        {
            linkButtonSettings.UpdateURL();
        }
    }
    #endregion

    #region Color

    /// <summary>
    /// Writes the colour and sets the colour flag, then starts applying it locally at once rather
    /// than waiting for ColorChanged.
    /// </summary>
    public void SetColor(Color color)
	{
        if (!spawnedCalled)
            return;

		this.color = color;
		hasColorProperty = true;
		DisplayColorChanges();
    }

	/// <summary>
	/// Takes the component's original colour only when no colour is flagged yet, so an existing
	/// networked colour is kept.
	/// </summary>
	public void OnColorPropertyAdded(SpacesColorProperty colorProperty)
	{
		// set this color property as default, if this is newly added
		if (!hasColorProperty)
		{
			hasColorProperty = true;
			this.color = colorProperty.mainOriginalColor;
		}
	}

	/// <summary>
	/// Clearing the flag leads HasColorPropertyChanged to destroy the SpacesColorProperty
	/// component.
	/// </summary>
	public void OnColorPropertyRemoved()
	{
		hasColorProperty = false;
	}

	[PreserveAttribute]
	protected static void ColorChanged(Changed<WorkspaceObject> changed)
	{
		// A colour change is shown only while the colour flag is set.
		if (changed.Behaviour.hasColorProperty)
		{
			changed.Behaviour.DisplayColorChanges();
		}
	}

	[PreserveAttribute]
	protected static void HasColorPropertyChanged(Changed<WorkspaceObject> changed)
	{
		// When the flag is set the stored colour is applied. When it is cleared, the colour
		// component is removed.
		if (changed.Behaviour.hasColorProperty)
		{
			changed.Behaviour.DisplayColorChanges();
		}
		else
		{
			if (changed.Behaviour.TryGetComponent(out SpacesColorProperty colorProperty))
			{
				Destroy(colorProperty);
			}
		}
	}

	private void DisplayColorChanges()
	{
		StartCoroutine(DisplayColorChangesRoutine());
    }

	/// <summary>
	/// Waits up to 10 seconds of frame time for the loading indicator to be destroyed, so the
	/// colour lands on the loaded medium.
	/// </summary>
	private System.Collections.IEnumerator DisplayColorChangesRoutine()
	{
		float maxTime = 10f;

		while (loadingIndicator != null && maxTime > 0f)
		{
			yield return null;
			maxTime -= Time.deltaTime;
		}

		// maxTime drops to zero or below only on a timeout. The field is then cleared, so later
		// runs skip the wait.
		if(maxTime <= 0f)
		{
			loadingIndicator = null;
			Debug.LogWarning($"Loading Indicator did not disappear after 10 seconds. Aborting.", gameObject);
		}

		// Only built-in and media objects get colour applied here. For other types this routine
		// changes nothing.
		if (workspaceObjectType == WorkspaceObjectType.BuiltIn ||
			workspaceObjectType == WorkspaceObjectType.MediaObject)
		{
			// Adds the component when the colour flag is set and none exists. With no component
			// and the flag clear, colorProperty stays null and nothing is written.
			if (!TryGetComponent(out SpacesColorProperty colorProperty) && hasColorProperty)
			{
				colorProperty = gameObject.AddComponent<SpacesColorProperty>();
			}

			if (colorProperty != null)
			{
				// The colour is written only when it actually differs.
				if (!colorProperty.color.Equals(color))
				{
					colorProperty.color = color;
				}
			}
		}
	}
    #endregion

    #region Interactable

    [PreserveAttribute]
	protected static void MediumInteractabilityChanged(Changed<WorkspaceObject> changed)
	{
		// ModifiableObject is updated first, then any listener on OnInteractabilityChanged gets
		// the same value.
		changed.Behaviour.GetComponent<ModifiableObject>()?.InteractabilityChanged(changed.Behaviour.mediumIsInteractable);

		if (changed.Behaviour.OnInteractabilityChanged != null)
		{
			changed.Behaviour.OnInteractabilityChanged(changed.Behaviour.mediumIsInteractable);
		}
	}
	#endregion

	#region Serialization
	/// <summary>
	/// Prefers the networked name. Otherwise it uses the GameObject name with "(Clone)" removed, so
	/// "Chair(Clone)" gives "Chair".
	/// </summary>
	string GetWorkspaceObjectName()
	{
		string workspaceObjectName = "";

		if (!string.IsNullOrEmpty(this.workspaceObjectName.ToString()))
		{
			workspaceObjectName = this.workspaceObjectName.ToString();
		}
		else
		{
			workspaceObjectName = gameObject.name.ToString().Replace("(Clone)", "");
		}

		return workspaceObjectName;
	}

	/// <summary>
	/// get configuration for draw line components
	/// </summary>
	/// <param name="workspaceObject">desired bject</param>
	/// <returns>Draw properties</returns>
	DrawProperties GetDrawProperties(WorkspaceObject workspaceObject)
	{
		// Without a Draw component, isInitialized stays false and an empty DrawProperties is
		// returned.
		DrawProperties drawProperties = new DrawProperties();

		if (workspaceObject.TryGetComponent(out Draw draw))
		{
			drawProperties.isInitialized = true;

			// The colour is stored as "#RRGGBBAA" hex, so opaque red becomes "#FF0000FF".
			drawProperties.CurrentColor = "#" + ColorUtility.ToHtmlStringRGBA(draw.CurrentColor);
			drawProperties.PointCount = draw.PointCount;
			drawProperties.DrawPoints = new DrawPoint[draw.PointCount];
			// Only the first PointCount entries of the draw points are copied.
			System.Array.Copy(draw.DrawPoints.ToArray(), drawProperties.DrawPoints, draw.PointCount);
		}

		return drawProperties;
	}

	/// <summary>
	/// get configuration for sticky note components
	/// </summary>
	/// <param name="workspaceObject">desired bject</param>
	/// <returns>Sticky note properties</returns>
	StickyNoteProperties GetStickyNoteProperties(WorkspaceObject workspaceObject)
	{
		if (workspaceObject.TryGetComponent(out StickyNote stickyNote))
		{
			return new StickyNoteProperties(stickyNote.textObject.text, stickyNote.color,
				stickyNote.size);
		}

		// Without a StickyNote component, default note properties are returned.
		return new StickyNoteProperties();
	}

	#endregion Serialization

	/// <summary>
	/// Call this methode to get StateAuthority if the object does not have it
	/// </summary>
	public void RequestAuthority()
	{
		// Asks Fusion for state authority over this object's NetworkObject.
		Object.RequestStateAuthority();
	}
}

/// <summary>
/// Serializable snapshot of one workspace object. Its defaults for scale, interactability, radius,
/// lists and public access match the networked defaults.
/// </summary>
[System.Serializable]
public class WorkspaceObjectProperties
{
    public Vector3 position = Vector3.zero;
    public Quaternion rotation = Quaternion.identity;
    public Vector3 scale = Vector3.one;
    public bool isInteractable = true;
    public float activationRadius = 20;
    public string[] mediaWallImageIds = new string[0];
    public string[] mediaWallURLs = new string[0];
    public string portalWSIdentifier = "";
    public string portalTitle = "";
    public bool portalAllowPublicAccess = true;
    public string textFieldContent = "";
    public string link = "";

    public string name;
	public uint id;
    public WorkspaceObject.WorkspaceObjectType type;
    public string identifier;
    public MediaController.MediaType mediumType;
    public Color color;
    public Color defaultColor;
    public bool hasColorProperty;
    public DrawProperties drawProperties;
    public StickyNoteProperties noteProperties;

    /// <summary>
    /// Ids, names, strings, flags and colour must match exactly. Position and rotation components
    /// may differ by less than 0.0001 and scale by less than 0.001, so x = 1.00000 and 1.00005
    /// count as equal but 1.0002 does not. mediumType, hasColorProperty and defaultColor are not
    /// compared.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null || GetType() != obj.GetType())
        {
            return false;
        }

        WorkspaceObjectProperties other = (WorkspaceObjectProperties)obj;

        // The draw and note clauses treat two nulls as equal and one null on this side as
        // different; otherwise they defer to that type's Equals.
        if (name != other.name ||
            id != other.id ||
            identifier != other.identifier ||
            type != other.type ||
            !CompareVector3(position, other.position, 0.0001f) ||
            !CompareQuaternion(rotation, other.rotation, 0.0001f) ||
            !CompareVector3(scale, other.scale, 0.001f) ||                
            isInteractable != other.isInteractable ||
            color != other.color ||
            !Mathf.Approximately(activationRadius, other.activationRadius) ||
            (drawProperties != null || other.drawProperties != null) && (drawProperties == null ||
            !drawProperties.Equals(other.drawProperties)) ||
            (noteProperties != null || other.noteProperties != null) && (noteProperties == null ||
            !noteProperties.Equals(other.noteProperties)) ||
            portalTitle != other.portalTitle ||
            portalWSIdentifier != other.portalWSIdentifier ||
            portalAllowPublicAccess != other.portalAllowPublicAccess ||
            textFieldContent != other.textFieldContent ||
            link != other.link)
        {
            return false;
        }

        // Two null image id lists are alike; the URL lists are compared after them either way.
        if ((mediaWallImageIds == null) != (other.mediaWallImageIds == null))
        {
            return false;
        }

        // Reached only when both lists are null or both are present.
        if (mediaWallImageIds != null && mediaWallImageIds.Length != other.mediaWallImageIds.Length)
        {
            return false;
        }

        for (int i = 0; mediaWallImageIds != null && i < mediaWallImageIds.Length; i++)
        {
            if (mediaWallImageIds[i] != other.mediaWallImageIds[i])
            {
                return false;
            }
        }

        // Two null URL lists mean equal at this point, since every other field already matched.
        if (mediaWallURLs == null && other.mediaWallURLs == null)
        {
            return true;
        }

        if (mediaWallURLs == null || other.mediaWallURLs == null)
        {
            return false;
        }

        if (mediaWallURLs.Length != other.mediaWallURLs.Length)
        {
            return false;
        }

        for (int i = 0; i < mediaWallURLs.Length; i++)
        {
            if (mediaWallURLs[i] != other.mediaWallURLs[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Per-axis check that each difference is strictly below precision, so a difference of exactly
    /// 0.0001 fails at precision 0.0001.
    /// </summary>
    private bool CompareVector3(Vector3 a, Vector3 b, float precision)
    {
        return Mathf.Abs(a.x - b.x) < precision && Mathf.Abs(a.y - b.y) < precision && Mathf.Abs(a.z - b.z) < precision;
    }

    private bool CompareQuaternion(Quaternion a, Quaternion b, float precision)
    {
        return Mathf.Abs(a.x - b.x) < precision && Mathf.Abs(a.y - b.y) < precision && Mathf.Abs(a.z - b.z) < precision && Mathf.Abs(a.w - b.w) < precision;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}
