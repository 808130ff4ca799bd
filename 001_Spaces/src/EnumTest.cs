using Spaces;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class EnumTest : MonoBehaviour
{
    
    [System.Serializable]
    public class TestClass
    {
        public MyTestEnum testEnum = MyTestEnum.one;
        public AnotherEnum xEnum = AnotherEnum.two;
    }
    
    /// <summary>
    /// Only MyTestEnum uses the custom converter, so the logged JSON shows it next to xEnum under
    /// Json.NET's default enum handling.
    /// </summary>
    [JsonConverter(typeof(EnumAsIntConverter))]
    public enum MyTestEnum
    {
        one = 1, two= 2, three = 3
    }

    public enum AnotherEnum
    {
        one = 1, two= 2, three = 3
    }


    // Start is called before the first frame update
    void Start()
    {
        // xEnum keeps its field default, two.
        Debug.Log(JsonConvert.SerializeObject(new TestClass() {testEnum = MyTestEnum.one}));
    }

    // Update is called once per frame
    void Update()
    {

    }
}
