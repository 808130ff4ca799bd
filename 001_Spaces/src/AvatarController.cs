/*
 * Finds the built-in avatar list on first access and caches it in a static field. It tries the
 * CustomizationLoader's settings first, then a Resources asset. It also offers lookups by
 * thumbnail name and a random pick, all reading through BuiltInAvatars.
 */
using Spaces;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AvatarController : MonoBehaviour
{
    private static RPM_BuiltInAvatarList builtInAvatarList = null;

    public static List<BuiltInAvatar> BuiltInAvatars {
        get { 
            if(builtInAvatarList == null) { 
                if(CustomizationLoader.Instance != null) { builtInAvatarList = CustomizationLoader.Instance.customizationSetting.builtinAvatarList; }
                // Used when there is no CustomizationLoader instance or its setting holds no list.
                if(builtInAvatarList == null) { builtInAvatarList = Resources.Load<RPM_BuiltInAvatarList>("RPM_BuiltInAvatarList_FullBody"); }

                if(builtInAvatarList == null) {
                    Debug.LogError("Built in avatar List could not be loaded!");
                    // Nothing is cached here, so the next access tries both sources again.
                    return null;
                }
            }
            
            return builtInAvatarList.BuiltInAvatars; 
        } 
    }
    public static bool IsBuiltInAvatar(string avatarID) {
        return BuiltInAvatars.Any(x => x.thumbnail.name == avatarID);
    }
    public static string RandomBuiltinAvatarID() {
        // Float Range with an inclusive max, truncated to an index. For Count 3 the range is 0 to
        // 2.999, which yields 0, 1 or 2.
        return BuiltInAvatars[(int)UnityEngine.Random.Range(0f, BuiltInAvatars.Count - 0.001f)].thumbnail.name;
    }
    public static BuiltInAvatar BuiltInAvatarById(string id) {
        // List.Find returns default(BuiltInAvatar) when no thumbnail name matches.
        return BuiltInAvatars.Find(x => x.thumbnail.name == id);
    }


    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
