/*
 * Lets consumers obtain the concrete UpsSettingsUpdateService instance through an interface.
 */
namespace UPScom.App.Server.Services;

public interface IUpsSettingsUpdateService
{
	UpsSettingsUpdateService GetInstance();
}
