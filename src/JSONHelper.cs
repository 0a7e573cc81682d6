public static class JSONHelper
{
    /// <summary>
    /// True, with the value, when obj has the field as a string.
    /// </summary>
    public static bool TryGetField(JSONObject obj, string name, out string value)
    {
        var field = obj[name];
        value = field != null && field.type == JSONObject.Type.STRING ? field.str : null;
        return value != null;
    }
}
