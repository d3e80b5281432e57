// Stand-in for the string hiding of the shipped build: the real classes decode strings that the
// code keeps hidden. This one decodes nothing; each call returns a placeholder made from its
// number alone, such as "<hidden 2038726385>". Compiled into CALTETIASecLib, SecurityManagement
// and CALTETIASecServiceInstaller.
internal static class StringDecryptor
{
    internal static string bf(int id) { return "<hidden " + id + ">"; }

    internal static string LookupString(int id) { return "<hidden " + id + ">"; }
}

internal static class g
{
    internal static string bl(int id) { return "<hidden " + id + ">"; }
}
