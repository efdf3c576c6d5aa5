/*
 * Builds the list of plugin menu entries, each a numeric id paired with a localized caption. Two
 * entries are always present. Three more are appended only when the current user holds the
 * permission named in settings and the Reconciliation argument is true.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin
{
    #region

    using System.Collections.Generic;
    using Brarovo.Front.Api.CcvPaymentPlugin.Properties;

    #endregion

    internal class PluginMenu
    {
        public int Id { get; }

        public string Name { get; }

        public PluginMenu(int id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        /// <summary>
        /// Список пунктов меню.
        /// </summary>
        public static List<PluginMenu> PluginScreenMenu(bool Reconciliation = true)
        {
            var menu = new List<PluginMenu>
                {
                    new PluginMenu(10010, Resources.Language.PluginMenu_PluginScreenMenu_OpenShiftOnPinpad),
                    new PluginMenu(10001, Resources.Language.PrintLastCheque),
                };

            var currentUser = PluginContext.Operations.GetCurrentUser();

            // The permission is checked for the current user against the right name stored in
            // settings, with null passed as the third argument.
            if (PluginContext.Operations.CheckPermission(
                currentUser,
                Settings.Default.UserRightToCvvPluginMenu,
                null))
            {

                // Even a permitted user gets only the two base entries when this is false. With
                // the default true and the permission granted, the list has five ids: 10010,
                // 10001, 10002, 10003 and 10004, in that order.
                if (Reconciliation)
                {
                    menu.AddRange(new List<PluginMenu>
                    {
                        new PluginMenu(10002, Resources.Language.FindChequesByCR),
                        new PluginMenu(10003, Resources.Language.FindChequesByDate),
                        new PluginMenu(10004, Resources.Language.Reconciliation)
                    });
                }
            }

            return menu;
        }

    }
}
