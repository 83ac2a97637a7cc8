/*
 * Bindable row for one server: it builds a title from the node's country and name and updates its
 * ping text and brush, raising PropertyChanged so a bound view refreshes.
 */
using System.ComponentModel;
using LanviTia.Core;

namespace LanviTia.Desktop;

public sealed class NodeRow:INotifyPropertyChanged
{
 public ServiceNode Node{get;}
 public string Endpoint=>Node.Endpoint;
 public string Title{get;}
 private string pingLabel="○  Проверка…";
 public string PingLabel{get=>pingLabel;set{pingLabel=value;PropertyChanged?.Invoke(this,new(nameof(PingLabel)));}}
 public string PingBrush{get;private set;}="#AAAABD";
 /// <summary>
 /// Listed codes get fixed Russian names, and other codes go to RegionInfo. A code RegionInfo
 /// rejects with ArgumentException is shown as the raw code.
 /// </summary>
 public NodeRow(ServiceNode node){Node=node;string country;try{country=CountryName(node.Country);}catch(ArgumentException){country=node.Country;}Title=country+" · "+node.Name;}
 static string CountryName(string code)=>code switch
 {"FI"=>"Финляндия","DE"=>"Германия","NL"=>"Нидерланды","BE"=>"Бельгия","RU"=>"Россия","US"=>"США","GB"=>"Великобритания","FR"=>"Франция","SE"=>"Швеция","CH"=>"Швейцария","NO"=>"Норвегия","PL"=>"Польша","EE"=>"Эстония","LV"=>"Латвия","LT"=>"Литва","TR"=>"Турция","KZ"=>"Казахстан","CA"=>"Канада","JP"=>"Япония","SG"=>"Сингапур","AU"=>"Австралия","ES"=>"Испания","IT"=>"Италия","AT"=>"Австрия","CZ"=>"Чехия",_=>new System.Globalization.RegionInfo(code).DisplayName};
 /// <summary>
 /// Below 100 ms gives the first brush and "хорошо", 100–200 inclusive the second and "средне", and
 /// above 200 or no reply the third. For example, 150 gives "●  150 мс · средне". PingLabel's
 /// setter raises its own notification, but PingBrush's private setter does not, so it is raised
 /// here.
 /// </summary>
 public void SetPing(long? ms){PingBrush=ms.HasValue?ms<100?"#55D99B":ms<=200?"#F2AD56":"#EF727C":"#EF727C";PingLabel=ms.HasValue?$"●  {ms} мс · "+(ms<100?"хорошо":ms<=200?"средне":"медленно"):"○  Нет ответа";PropertyChanged?.Invoke(this,new(nameof(PingBrush)));}
 public event PropertyChangedEventHandler? PropertyChanged;
}
