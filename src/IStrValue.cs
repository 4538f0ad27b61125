/*
 * Named string settings: SetValue stores a value, GetValue reads one back.
 */
namespace SelneTec {

    internal interface IStrValue {
        int SetValue( string name, string value );
        int GetValue( string name, out string value );
    }

}
