/*
 * Controller contract to start, stop and fetch the concrete UpsController.
 */
using UPScom.Lib.Configuration;

namespace UPScom.Lib.Controllers.Ups
{
    public interface IUpsController
    {
        public UpsController GetInstance();

        public void Start();

        public void Stop();

    }
}
