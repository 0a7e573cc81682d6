// Stand-in for the JSONObject library: only the members that the scripts call. System.Text.Json
// does the parsing; text that isn't JSON throws.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

public class JSONObject
{
    public enum Type
    {
        NULL,
        STRING,
        NUMBER,
        OBJECT,
        ARRAY,
        BOOL,
    }

    private readonly JsonElement mElement;

    public Type type;
    public List<JSONObject> list;
    public string str;

    public JSONObject(string str, bool strict) : this(JsonDocument.Parse(str).RootElement)
    {
    }

    private JSONObject(JsonElement element)
    {
        mElement = element;
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                type = Type.OBJECT;
                break;
            case JsonValueKind.Array:
                type = Type.ARRAY;
                list = element.EnumerateArray().Select(item => new JSONObject(item)).ToList();
                break;
            case JsonValueKind.String:
                type = Type.STRING;
                str = element.GetString();
                break;
            case JsonValueKind.Number:
                type = Type.NUMBER;
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                type = Type.BOOL;
                break;
            default:
                type = Type.NULL;
                break;
        }
    }

    public int Count { get { return list == null ? 0 : list.Count; } }

    /// <summary>
    /// The field of that name, or null where this is not an object or has no such field.
    /// </summary>
    public JSONObject this[string index]
    {
        get
        {
            JsonElement value;
            return type == Type.OBJECT && mElement.TryGetProperty(index, out value) ? new JSONObject(value) : null;
        }
    }

    public override string ToString()
    {
        return mElement.GetRawText();
    }
}
