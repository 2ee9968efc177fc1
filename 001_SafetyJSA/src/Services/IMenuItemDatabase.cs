/*
 * Menu item storage: clear all, read all, save one at a time.
 */
using SafetyJSA.Models;
using MenuItem = SafetyJSA.Models.MenuItem;

namespace SafetyJSA.Services;

public interface IMenuItemDatabase
{
    Task DeleteAllMenuItems();
    Task<List<MenuItem>> GetAllMenuItems();
    Task<int> Save(MenuItem _menuItem);
}
