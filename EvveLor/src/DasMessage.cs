/*
 * A value struct grouping an operation's text fields and an integer flag.
 */
namespace EvveLor
{
    public struct DASMessage
    {
        public string operation;
        public string id;
        public string vdom;
        public string model;
        public string ops;
        public int flag;
    }
}
