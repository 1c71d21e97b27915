// Stand-in for the product updater's notification client (GalriTro.Api, not served). An update is
// announced by writing its time (ISO 8601) to the setting local.product_update.announced; every
// listening client answers through OnProductUpdateNotification, and the answer is kept in the
// setting local.product_update.answer.<client id>.
using System;

namespace GalriTro.Api
{
    public enum OneClientProductUpdateResponse
    {
        ApplyUpdates,
        PostponeWhenPossible
    }

    public class ProductUpdateListener : IDisposable
    {
        internal const string AnnouncedSettingName = "local.product_update.announced";
        internal const string AnswerSettingPrefix = "local.product_update.answer.";

        private readonly string _clientId;
        private readonly Func<DateTime, OneClientProductUpdateResponse> _handler;
        private CosmosApi _cosmos;

        public ProductUpdateListener(string clientId, Func<DateTime, OneClientProductUpdateResponse> handler)
        {
            _clientId = clientId;
            _handler = handler;
        }

        public void StartListening()
        {
            if (_cosmos != null)
            {
                return;
            }
            _cosmos = new CosmosApi(CosmosScope.System, _clientId);
            _cosmos.Subscribe(AnnouncedSettingName, OnAnnounced);
        }

        private void OnAnnounced(string settingName)
        {
            var announced = _cosmos?.GetValue<DateTime?>(settingName, null);
            if (announced == null)
            {
                return;
            }
            var answer = OnProductUpdateNotification(announced.Value);
            _cosmos?.SetValue(AnswerSettingPrefix + _clientId, answer);
        }

        protected virtual OneClientProductUpdateResponse OnProductUpdateNotification(DateTime latestTimeOfProductUpdate)
        {
            return _handler?.Invoke(latestTimeOfProductUpdate) ?? OneClientProductUpdateResponse.ApplyUpdates;
        }

        public void Dispose()
        {
            _cosmos?.Dispose();
            _cosmos = null;
        }
    }
}
