/*
 * Two enums list the same seven JSON value kinds; mapping code compares JSONValue.ValueType
 * against JSONValueType.
 */
namespace bralatra.json
{
    public enum JSONValueType
    {
        NULL,
        OBJECT,
        ARRAY,
        STRING,
        NUMBER,
        TRUE,
        FALSE
    }

    public enum JSONTypes
    {
        Null,
        True,
        False,
        Object,
        Array,
        String,
        Number
    }

}
