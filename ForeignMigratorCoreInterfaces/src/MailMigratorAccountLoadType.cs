/*
 * Serializable choice of where a mail migration loads accounts from.
 */
using System;

namespace ForeignMigratorCore
{
    [Serializable]
    public enum MailMigratorAccountLoadType
    {
        LoadFromLocal = 0,
        LoadFromRemote,
        LoadFromZalnotor
    }
}
