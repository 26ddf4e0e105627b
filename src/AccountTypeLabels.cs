/*
 * Maps each listed glacier_ui.AccountType value to a label from StringTable, handing the pairs and
 * AccountType.Unknown to the KeyNameMap base; Instance is the only way to reach the map.
 */
using System;
using System.Collections.Generic;

public class AccountTypeLabels : KeyNameMap<glacier_ui.AccountType>
{
    public static AccountTypeLabels Instance {
        get {
            return LazyInstance.Value;
        }
    }
    /// <summary>
    /// Private, so the only instance is the one LazyInstance creates.
    /// </summary>
    private AccountTypeLabels()
        : base(new Dictionary<glacier_ui.AccountType, string> {
            {glacier_ui.AccountType.Default, StringTable.a(38084)},
            {glacier_ui.AccountType.China, StringTable.a(38133)},
            {glacier_ui.AccountType.OsakaLocal, StringTable.a(38125)},
            {glacier_ui.AccountType.GovCloud, StringTable.a(38071)},
            {glacier_ui.AccountType.Ec2Role, StringTable.a(37975)},
            {glacier_ui.AccountType.EnvironmentVariables, StringTable.a(38007)},
            {glacier_ui.AccountType.ConfigFile, StringTable.a(37903)},
                     }, glacier_ui.AccountType.Unknown) { }

    /// <summary>
    /// Built on the first Instance read; Lazy's default mode lets just one thread run the
    /// constructor.
    /// </summary>
    private static readonly System.Lazy<AccountTypeLabels> LazyInstance = new Lazy<AccountTypeLabels>(() => new AccountTypeLabels());
}
