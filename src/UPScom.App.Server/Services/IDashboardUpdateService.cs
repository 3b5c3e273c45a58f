/*
 * Lets consumers obtain the concrete DashboardUpdateService instance through an interface.
 */
namespace UPScom.App.Server.Services;

public interface IDashboardUpdateService
{
	DashboardUpdateService GetInstance();
}
