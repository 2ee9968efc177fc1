/*
 * Source of advertisement banners; WebServiceAdvertisementProvider fetches them from a web
 * service.
 */
namespace Quararel.Maui.Models;

public interface IAdvertisementProvider
{
    Task<List<AdvertisementItem>> GetAll();
}
