/*
 * Keeps one hierarchy-list UI entry for each registered ModifiableObject, stored in a dictionary
 * keyed by the object. AddModifiableObject registers the object with the runtime editor and
 * instantiates an entry from the prefab under contentParent. RemoveModifiableObject destroys that
 * entry and deletes the object through the runtime editor. FindModifiableObjects is a separate
 * scan over a scene's root objects.
 */
using UnityEngine;
using TMPro;
using System.Xml.Linq;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using Pritatec;
using Battlehub.RTCommon;
using Spaces.Common;

namespace Melritec.Spaces
{
    public class ModifiableObjectList : Singleton<ModifiableObjectList>
    {
        [SerializeField] private ModifiableObjectListEntry listEntryPrefab;
        [SerializeField] private Transform contentParent;
        [SerializeField] private GameObject viewport;

        /// <summary>
        /// Created in Awake; entries are added with Dictionary.Add, so registering the same object
        /// twice throws.
        /// </summary>
        private Dictionary<ModifiableObject, ModifiableObjectListEntry> objectInfoDict;

        protected override void Awake()
        {
            base.Awake();
            objectInfoDict = new Dictionary<ModifiableObject, ModifiableObjectListEntry>();
        }

        public void AddModifiableObject(ModifiableObject modObject)
        {
            // Need this for the Scene-List to recognize the object
            IOC.Resolve<IRTE>().RegisterCreatedObjects(new UnityEngine.GameObject[]{modObject.gameObject}, false);
            // The editor registration comes first, and the UI row is built from the object
            // afterwards.
            CreateObjectListEntry(modObject);
        }

        public void RemoveModifiableObject(ModifiableObject modObject)
        {
            // The entry is destroyed only if the dictionary holds a live one for this object, but
            // the runtime editor delete below runs in every case.
            if (objectInfoDict != null && objectInfoDict.ContainsKey(modObject) && objectInfoDict[modObject] != null)
            {
                GameObject objectListEntry = objectInfoDict[modObject].gameObject;
                objectInfoDict.Remove(modObject);
                Destroy(objectListEntry);
            }
            IOC.Resolve<IRTE>().Delete(new GameObject[]{modObject.gameObject});
            
        }

        private void CreateObjectListEntry(ModifiableObject modObject)
        {
            // The row takes the object's name, and Init then links the row and the object to each
            // other.
            ModifiableObjectListEntry objectInfo = Instantiate(listEntryPrefab, contentParent);
            objectInfo.name = modObject.gameObject.name;
            objectInfo.Init(modObject);
            objectInfoDict?.Add(modObject, objectInfo);

            // Scrolls the hierarchy list to the top
            ScrollRect scrollBar = GetComponent<ScrollRect>();
            scrollBar.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Finds all ModifiableObjects of a scene and returns them in a list.
        /// </summary>
        /// <param name="scene"></param>
        /// <returns>List of GameObjects from ModifiableObjects</returns>
        public List<GameObject> FindModifiableObjects(Scene scene)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            List<GameObject> goList = new List<GameObject>();

            foreach (var root in roots)
            {
                // Only root objects are checked, so a ModifiableObject on a child object is not
                // returned.
                if (root.GetComponent<ModifiableObject>())
                {
                    goList.Add(root);
                }
            }

            return goList;
        }
    }
}
