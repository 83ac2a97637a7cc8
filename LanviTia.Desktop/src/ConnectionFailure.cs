/*
 * Turns a connection exception and the name of the preparation stage where it happened into a
 * Russian user message followed by "Этап: …" and "Код: VL/stage/code" lines. Stage maps a
 * preparation step to a stage key. Describe looks up that key and the error code in two fixed
 * tables and falls back to generic codes for anything unknown. Check is a self-test that feeds
 * synthetic errors through Describe and reports each expectation to a callback. Stage strings and
 * exception messages from outside the tables never reach the output: unknown stages become
 * "prepare" and every message is a fixed string.
 */
using System.ComponentModel;
using System.IO;
using LanviTia.Core;

namespace LanviTia.Desktop;

static class ConnectionFailure
{
 /// <summary>
 /// Maps each stage key used in the diagnostic code to the Russian stage name printed after
 /// "Этап:". The ordinal comparer makes lookups case-sensitive, so "Prepare" does not match
 /// "prepare". Describe indexes this table directly, so every key it can end up with must stay
 /// here, including the "prepare" and "network-access" fallbacks.
 /// </summary>
 static readonly Dictionary<string,string> Stages=new(StringComparer.Ordinal){["network-access"]="сетевой доступ Windows",["prepare"]="подготовка подключения",["exclusions"]="список исключений",["install"]="проверка установки",["access"]="проверка доступа",["device-store"]="ключи этого компьютера",["devices"]="список устройств",["binding"]="регистрация компьютера",["profile"]="получение VPN-профиля",["node-confirmation"]="подтверждение VPN-сервера",["profile-check"]="проверка VPN-профиля",["tunnel-start"]="запуск туннеля Windows",["connection-check"]="проверка соединения"};
 /// <summary>
 /// Maps service error codes to fixed Russian messages. A ServiceException whose Code is absent
 /// here is not echoed; it is classified by the later branches of Describe instead. The codes named
 /// in Check must remain present or the self-test fails.
 /// </summary>
 static readonly Dictionary<string,string> Messages=new(StringComparer.Ordinal){["service_unavailable"]="Не удалось запустить службу LanviTia. Перезапустите приложение. Если ошибка повторится, запустите установщик LanviTia ещё раз.",["service_identity_error"]="Компоненты LanviTia не прошли проверку. Повторите установку из пакета на setup-portal.example.",["service_busy"]="Предыдущее подключение ещё завершается. Подождите несколько секунд и повторите попытку.",["service_update_pending"]="Завершите обновление LanviTia и откройте приложение снова.",["network_policy_blocked"]="Политика Windows запрещает подготовить доступ VPN к сети. На рабочем компьютере обратитесь к системному администратору.",["network_permission_denied"]="Windows не разрешила настроить сетевой доступ LanviTia. Повторите установку LanviTia; на рабочем компьютере обратитесь к администратору.",["network_rule_conflict"]="Сетевое правило LanviTia изменено или отключено. Проверьте настройки LanviTia в брандмауэре или передайте код администратору.",["network_access_failed"]="Не удалось подготовить сетевой доступ LanviTia. Передайте код ошибки администратору.",["network_access_busy"]="На компьютере уже запускается или работает другое подключение LanviTia. Отключите его перед повторной попыткой.",["split_unavailable"]="Раздельное туннелирование недоступно. Для обычного VPN очистите список исключений.",["split_conflict"]="Раздельное туннелирование конфликтует с другим подключением. Отключите его и повторите попытку.",["split_configuration"]="Не удалось применить список исключений. Проверьте выбранные приложения.",["cleanup_failed"]="Не удалось подтвердить отключение. Закройте приложение и проверьте сетевое подключение.",["split_busy"]="Список исключений используется другим подключением. Отключите VPN и повторите попытку.",["split_driver_unavailable"]="Раздельное туннелирование пока недоступно. Очистите список исключений для обычного подключения.",["split_storage_error"]="Не удалось открыть список исключений. Откройте «Аккаунт → Раздельное туннелирование» и нажмите «Сбросить список исключений».",["split_invalid_policy"]="Список исключений повреждён. Откройте «Аккаунт → Раздельное туннелирование» и сбросьте список.",["existing_vpn"]="Отключите другой VPN и повторите попытку. Некоторые виртуальные адаптеры также несовместимы.",["untrusted_install"]="Проверка установленного приложения не пройдена. Повторите установку LanviTia в Program Files.",["device_limit_reached"]="Все места устройств заняты. Освободите место в аккаунте или обратитесь к администратору.",["runtime_integrity_error"]="Файлы VPN не прошли проверку. Повторите установку из проверенного пакета.",["device_storage_error"]="Не удалось открыть ключи этого компьютера. Не удаляйте данные LanviTia; передайте код ошибки администратору.",["key_generation_failed"]="Windows не смогла запустить создание VPN-ключа. Передайте код ошибки администратору.",["invalid_device_identity"]="Не удалось подтвердить локальный профиль этого компьютера.",["device_binding_conflict"]="Привязка компьютера не совпадает с записью сервиса. Обратитесь к администратору.",["replacement_cooldown"]="После замены устройства ещё действует часовая пауза. Повторите подключение после её окончания.",["forbidden"]="Сервис не разрешил подключение. Проверьте доступ в разделе «Аккаунт».",["unauthorized"]="Сессия завершена. Войдите в аккаунт снова.",["network_error"]="Не удалось связаться с управляющим сервисом. Проверьте соединение и повторите попытку.",["invalid_response"]="Ответ сервиса не удалось обработать. Передайте код ошибки администратору.",["profile_clock_skew"]="Срок VPN-профиля не совпадает с часами компьютера. Откройте параметры даты и времени Windows, нажмите «Синхронизировать сейчас» и повторите подключение.",["profile_binding_mismatch"]="VPN-профиль не прошёл проверку соответствия устройству и серверу. Передайте код администратору.",["node_confirmation_timeout"]="VPN-сервер не подтвердил готовность вовремя. Выберите другой сервер или повторите позже.",["node_unavailable"]="Сервер сейчас недоступен. Обновите список и выберите другой.",["provisioning_unavailable"]="Сервис пока не может выдать VPN-профиль. Повторите позже.",["access_revoked"]="Доступ к этому подключению отозван. Проверьте аккаунт.",["lease_expired"]="Срок VPN-профиля истёк. Проверьте дату и время Windows, затем повторите подключение.",["connection_lost"]="Сервер перестал отвечать. Восстановить VPN за отведённое время не удалось. Проверьте сеть или выберите другой сервер.",["connection_timeout"]="VPN-соединение не подтвердилось вовремя. Попробуйте другую сеть или сервер.",["tunnel_failed"]="Windows не смогла удержать VPN-туннель. Передайте код ошибки администратору.",["rate_limited"]="Слишком много запросов. Подождите немного и повторите попытку.",["busy"]="Сервис занят. Повторите попытку позже.",["broker_start_failed"]="Windows не смогла запустить компонент подключения.",["broker_identity_error"]="Проверка компонента подключения Windows не пройдена.",["broker_connect_timeout"]="Компонент подключения не открыл канал вовремя. Передайте код ошибки администратору.",["runtime_response_timeout"]="Компонент подключения не ответил вовремя. Передайте код ошибки администратору.",["runtime_channel_closed"]="Компонент подключения закрыл канал до ответа. Передайте код ошибки администратору.",["runtime_start_failed"]="Windows не смогла запустить компонент VPN-туннеля. Передайте код ошибки администратору.",["runtime_exited"]="Компонент VPN-туннеля завершился до ответа. Передайте код ошибки администратору.",["runtime_protocol_error"]="Компоненты подключения вернули несовместимый ответ.",["conflict"]="Запрос конфликтует с состоянием устройства. Передайте код администратору.",["invalid_request"]="Сервис отклонил запрос подключения. Передайте код администратору."};
 /// <summary>
 /// Any step not named here falls back to "prepare". For example, DeviceStorage yields
 /// "device-store", which Describe then prints as "ключи этого компьютера".
 /// </summary>
 internal static string Stage(ServicePreparationStage step)=>step==ServicePreparationStage.Authorization?"access":step==ServicePreparationStage.DeviceStorage?"device-store":step==ServicePreparationStage.DeviceCatalog?"devices":step==ServicePreparationStage.DeviceBinding?"binding":step==ServicePreparationStage.ProfileRequest?"profile":step==ServicePreparationStage.NodeConfirmation?"node-confirmation":step==ServicePreparationStage.ProfileValidation?"profile-check":"prepare";
 /// <summary>
 /// Works in three steps: normalise the stage, classify the error into a code and message, then let
 /// network-access failures override the stage. Example: ServiceException("replacement_cooldown")
 /// at "binding" gives the cooldown message, then "Этап: регистрация компьютера." and "Код:
 /// VL/binding/replacement_cooldown".
 /// </summary>
 internal static string Describe(Exception error,string stage)
 {
  // Replacing unknown stage strings here keeps caller-supplied text out of the code line. It also
  // ensures the Stages indexer at the end never throws KeyNotFoundException.
  if(!Stages.ContainsKey(stage))stage="prepare";
  string code,message;
  // Branch order matters: a known service code wins first, and a ServiceException with an unknown
  // code falls through to the later branches. Native error 1223 maps to a cancelled Windows
  // permission, and native 5 or UnauthorizedAccessException map to access refusal. Any IOException
  // maps to a local storage failure. In every branch the exception's own message is ignored.
  if(error is ServiceException service&&Messages.TryGetValue(service.Code,out var known)){code=service.Code;message=known;}
  else if(error is Win32Exception win&&win.NativeErrorCode==1223){code="permission_cancelled";message="Разрешение Windows на подключение отменено.";}
  else if(error is UnauthorizedAccessException||error is Win32Exception access&&access.NativeErrorCode==5){code="windows_access";message="Windows отказала в доступе к компоненту подключения.";}
  else if(error is IOException){code="windows_storage";message="Не удалось прочитать или сохранить данные подключения на компьютере.";}
  else {code="unexpected";message="Подключение прервалось. Передайте код ошибки администратору.";}
  // This runs after classification, so it only sees codes produced above. It overrides the
  // caller's stage, so "network_policy_blocked" raised during "tunnel-start" prints
  // VL/network-access/network_policy_blocked.
  if(WindowsNetworkAccess.IsFailure(code))stage="network-access";
  // At this point stage is either a key confirmed above or "network-access", so the lookup always
  // succeeds.
  return message+"\nЭтап: "+Stages[stage]+".\nКод: VL/"+stage+"/"+code;
 }

 /// <summary>
 /// Calls the callback with a boolean result and a description for each expectation; the callback
 /// decides how a false result is reported, and nothing here throws on a failed expectation.
 /// </summary>
 internal static void Check(Action<bool,string> check)
 {
  // Each of these codes is passed with stage "tunnel-start" and must come back under the
  // network-access stage instead.
  foreach(var code in new[]{"network_policy_blocked","network_permission_denied","network_rule_conflict","network_access_failed","network_access_busy"})
   check(Describe(new ServiceException(code),"tunnel-start").Contains("VL/network-access/"+code),"network preflight failure has its own stage: "+code);
  // These runtime failures in the same stage must keep "tunnel-start", showing that the override
  // applies only to network codes.
  foreach(var code in new[]{"runtime_channel_closed","runtime_start_failed","runtime_exited"})
   check(Describe(new ServiceException(code),"tunnel-start").Contains("VL/tunnel-start/"+code),"early runtime failure is distinct: "+code);
  // Goes through Stage so that the enum-to-key mapping is tested together with the message text.
  var storage=Describe(new ServiceException("device_storage_error"),Stage(ServicePreparationStage.DeviceStorage));
  check(storage.Contains("VL/device-store/device_storage_error")&&storage.Contains("Не удаляйте"),"device storage failure identifies stage without suggesting identity deletion");
  check(Describe(new ServiceException("profile_binding_mismatch"),"profile-check").Contains("VL/profile-check/profile_binding_mismatch"),"profile mismatch has a distinct safe diagnosis");
  check(Describe(new ServiceException("profile_clock_skew"),"profile-check").Contains("Синхронизировать сейчас"),"profile clock skew offers a concrete action");
  check(Describe(new ServiceException("replacement_cooldown"),"binding").Contains("часовая"),"device replacement pause explained before tunnel launch");
  // The message "secret" on the Win32Exception must not matter: only the native code selects
  // permission_cancelled.
  check(Describe(new Win32Exception(1223,"secret"),"tunnel-start").Contains("permission_cancelled"),"cancelled UAC distinguished from network failure");
  // A plain exception, a ServiceException with an unknown code and an IOException all carry
  // "secret-token" and use the unknown stage "secret-path". Each output must drop both strings and
  // fall back to "prepare".
  foreach(var error in new Exception[]{new Exception("secret-token"),new ServiceException("secret-token"),new IOException("secret-token")})
  {var text=Describe(error,"secret-path");check(!text.Contains("secret")&&text.Contains("VL/prepare/"),"connection diagnostics redact untrusted exception and stage");}
 }
}
