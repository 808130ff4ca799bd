/*
 * Newtonsoft.Json converter that writes enums as their integer value and reads integers back into
 * the target enum, unwrapping nullable enum types first. Because CanConvert returns false, a
 * serializer never picks it from its converter list, so it runs only where it is named explicitly
 * on a member or type.
 */
using System;
using Newtonsoft.Json;

namespace Spaces
{
    public class EnumAsIntConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is Enum)
            {
                writer.WriteValue((int) value);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType,
            object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
                return null;

            // A nullable enum property reads as its enum.
            objectType = Nullable.GetUnderlyingType(objectType) ?? objectType;
            var val = Convert.ToInt32(reader.Value);
            // An integer with no matching member, such as 7 for an enum defined over 0 to 2, reads
            // as null instead of an undefined enum value.
            return Enum.IsDefined(objectType, val)
                ? Enum.ToObject(objectType, val)
                : null;
        }

        public override bool CanConvert(Type objectType)
        {
            return false;
        }
    }
}
