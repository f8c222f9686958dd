using System.Timers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Congregation.App.Controls;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using static Microsoft.Maui.Controls.Grid;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using IOPath = System.IO.Path;
using Congregation.Core.Sync;
using Microsoft.Maui;
#if MACCATALYST
using UniformTypeIdentifiers;
using UIKit;
using Foundation;
using WebKit;
#endif

namespace Congregation.App;

/// <summary>
/// Territóriumok kezelése.
/// </summary>
public partial class TerritoriesPage : ContentPage
{
    /// <summary>
    /// This is substituted verbatim into the map's [__CENTER__] array, so it must stay "lat,lng"
    /// with dot decimals. A culture-formatted comma decimal would split into extra array elements.
    /// </summary>
    private const string DefaultCenter = "47.4979,19.0402"; // Budapest
    /// <summary>
    /// A Leaflet zoom level. The tile layer allows up to 19.
    /// </summary>
    private const int DefaultZoom = 12;

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly SyncCoordinator _syncCoordinator;
    /// <summary>
    /// This is checked so the congregation polygon is drawn once instead of on every appearance.
    /// </summary>
    private bool _mainLoaded; // main congregation polygon drawn
    private bool _editing;    // edit mode enabled
    /// <summary>
    /// A null value means no person is chosen, and assignment actions in that tab have no target.
    /// </summary>
    private Guid? _assignPersonId; // currently selected person in the assign tab
    private bool _suppressPanel;

    // ---- list columns & sorting ----
    // Selected territory in the list (replaces CollectionView multi-select, which was
    // throwing a native "Index 0 cannot be negative" assertion on Mac Catalyst).
    private Guid? _selectedId;
    /// <summary>
    /// This is kept apart from _selectedId, so the list selection can change while a boundary edit
    /// on the sub-map is still tied to its own territory.
    /// </summary>
    private Guid? _editTerritoryId; // territory being boundary-edited in the sub-map
    /// <summary>
    /// This index must stay in step with the order of the dashboard's assignment picker items.
    /// </summary>
    private int _dashAssignIndex; // 0=all,1=available,2=out
    /// <summary>
    /// Index 0 means no category filter, so category i is stored as i + 1.
    /// </summary>
    private int _dashCatIndex;    // 0=all,1..=category
    /// <summary>
    /// The tokens are substituted as raw text. __LABELS__ and __MONTHLY__ must be JavaScript array
    /// literals of equal length, one entry per month. __DONE__, __INPROGRESS__ and __NOTWORKED__
    /// must be bare numbers in that order, matching the three doughnut labels and colours. __TEXT__
    /// and __GRID__ go inside single quotes and __BG__ into CSS, so they should be plain colour
    /// strings. The chart script is loaded from a CDN, so the charts render only while online.
    /// precision:0 keeps the y axis to whole counts.
    /// </summary>
    private const string StatsChartTemplate = """
        <!DOCTYPE html><html><head><meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1.0" />
        <script src="https://cdn.jsdelivr.net/npm/chart.js@4.4.1/dist/chart.umd.min.js"></script>
        <style>html,body{margin:0;padding:0;background:__BG__;} .wrap{display:flex;height:330px;box-sizing:border-box;padding:10px;} .bar{flex:2;min-width:0;} .pie{flex:1;min-width:0;}</style>
        </head><body>
        <div class="wrap"><div class="bar"><canvas id="b"></canvas></div><div class="pie"><canvas id="p"></canvas></div></div>
        <script>
        var tc='__TEXT__', gc='__GRID__';
        new Chart(document.getElementById('b'),{type:'bar',data:{labels:__LABELS__,datasets:[{label:'Készre jelentve',data:__MONTHLY__,backgroundColor:'#2E6E8E'}]},options:{responsive:true,maintainAspectRatio:false,plugins:{legend:{display:false},title:{display:true,text:'Havonta készre jelentve',color:tc}},scales:{x:{ticks:{color:tc},grid:{color:gc}},y:{beginAtZero:true,ticks:{color:tc,precision:0},grid:{color:gc}}}}});
        new Chart(document.getElementById('p'),{type:'doughnut',data:{labels:['Kész','Bemunkálás alatt','Nem munkált'],datasets:[{data:[__DONE__,__INPROGRESS__,__NOTWORKED__],backgroundColor:['#2E8B57','#E0A800','#C0392B']}]},options:{responsive:true,maintainAspectRatio:false,plugins:{legend:{position:'bottom',labels:{color:tc,boxWidth:12}},title:{display:true,text:'Állapot (6 hónap)',color:tc}}}});
        </script></body></html>
        """;
    /// <summary>
    /// Together with _sortDesc, this decides the list order. Both are needed to reproduce the same
    /// ordering after a reload.
    /// </summary>
    private SortCol _sortCol;
    private bool _sortDesc;

    private int _catIndex;
    private int _statusIndex;
    private int _infoCatIndex;     // 0 = Nincs, 1..n = category index + 1
    private int _assignTypeIndex;  // 0 = Személyesen, 1 = Levél, 2 = Telefon (the enum value less one)
    private int _visibilityIndex;  // 0 = Látható, 1 = Rejtett, 2 = Lejárt (mind a kiadáskor, mind a beolvasáskor)
    private DateOnly _outDate;
    private DateOnly _returnDate;
    private double _resizeStartWidth;
    private const string ColPref = "terr-col-";
    private Guid? _captureTerritoryId; // territory being photographed with the custom camera
    /// <summary>
    /// Rotation needs the leaflet-rotate plugin. Every setBearing and getBearing call is guarded,
    /// so if the plugin fails to load, the map stays north-up instead of throwing. Ctrl or Cmd plus
    /// drag rotates by 0.6 degrees per horizontal pixel; for example, a 50 px drag turns the map 30
    /// degrees. The listeners use the capture phase and stop propagation on pointerdown, so Leaflet
    /// never starts a pan for that gesture. Move and up are watched on window so rotation keeps
    /// tracking when the pointer leaves the map. The polygon's __PTS__ uses the same "lat,lng;…"
    /// format as the other maps. With fewer than two points, the view falls back to __CENTER__ and
    /// __ZOOM__.
    /// </summary>
    private const string CaptureMapTemplate = """
        <!DOCTYPE html><html><head>
        <meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1.0" />
        <link rel="stylesheet" href="https://unpkg.com/leaflet@1.9.4/dist/leaflet.css" />
        <script src="https://unpkg.com/leaflet@1.9.4/dist/leaflet.js"></script>
        <script src="https://unpkg.com/leaflet-rotate@0.2.8/dist/leaflet-rotate-src.js"></script>
        <style> html,body,#map{height:100%;margin:0;padding:0;background:#fff;} </style>
        </head><body>
        <div id="map"></div>
        <script>
        var map=L.map('map',{rotate:true,bearing:0,rotateControl:false,touchRotate:false,shiftKeyRotate:false,attributionControl:false});
        L.tileLayer('https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png',{maxZoom:19}).addTo(map);
        function parse(s){return (s||'').split(';').filter(function(x){return x;}).map(function(x){var a=x.split(',');return [parseFloat(a[0]),parseFloat(a[1])];});}
        var pts=parse("__PTS__");
        if(pts.length>=2){L.polygon(pts,{color:'__AREACOLOR__',weight:__AREAWEIGHT__,dashArray:'__AREADASH__',fillColor:'__AREACOLOR__',fillOpacity:0.25}).addTo(map); map.fitBounds(L.latLngBounds(pts).pad(0.2));}
        else{map.setView([__CENTER__],__ZOOM__);}
        function rotateBy(d){ if(map.setBearing){ map.setBearing((map.getBearing?map.getBearing():0)+d); } }
        (function(){ var rotating=false,lastX=0,el=map.getContainer();
         el.addEventListener('pointerdown',function(e){ if((e.ctrlKey||e.metaKey)&&map.setBearing){ rotating=true; lastX=e.clientX; el.style.cursor='ew-resize'; e.stopPropagation(); e.preventDefault(); } },true);
         window.addEventListener('pointermove',function(e){ if(rotating){ var dx=e.clientX-lastX; lastX=e.clientX; map.setBearing((map.getBearing?map.getBearing():0)+dx*0.6); e.preventDefault(); } },true);
         window.addEventListener('pointerup',function(){ if(rotating){ rotating=false; el.style.cursor=''; } },true); })();
        </script></body></html>
        """;
    /// <summary>
    /// This index selects the dashArray pattern injected into the __MAINDASH__ token of the map
    /// templates.
    /// </summary>
    private int _mainDash;  // main polygon dash: 0 solid,1 dashed,2 dotted,3 mixed
    /// <summary>
    /// This is the same scheme as _mainDash, but it feeds __AREADASH__ for territory boundaries and
    /// the capture map.
    /// </summary>
    private int _areaDash;  // other boundaries dash
    /// <summary>
    /// The __CENTER__, __ZOOM__, __MAINCOLOR__, __MAINWEIGHT__ and __MAINDASH__ tokens are replaced
    /// as plain text before loading, so each value must already be valid in its JavaScript
    /// position: the center goes inside an array literal, the weight is a bare number, and the
    /// colour and dash go inside single quotes. __INITIAL__ sits inside a double-quoted string, so
    /// the substituted polygon must not contain a double quote or backslash. Its format is
    /// "lat,lng;lat,lng;…". Empty segments are dropped, and fewer than two points draw no polygon.
    /// The points remain editable, though. getPolygon() returns the same format, so a saved
    /// boundary can be fed straight back in. fitBounds is wrapped in try/catch because a single
    /// point or identical points give degenerate bounds.
    /// </summary>
    private const string MapTemplate = """
        <!DOCTYPE html><html><head>
        <meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no" />
        <link rel="stylesheet" href="https://unpkg.com/leaflet@1.9.4/dist/leaflet.css" />
        <script src="https://unpkg.com/leaflet@1.9.4/dist/leaflet.js"></script>
        <style> html,body,#map{height:100%;margin:0;padding:0;}
         #search{position:absolute;z-index:1000;top:8px;left:50px;right:8px;max-width:360px;}
         #search input{width:70%;padding:6px 8px;font-size:14px;border:1px solid #888;border-radius:4px;}
         #search button{padding:6px 10px;font-size:14px;} </style>
        </head><body>
        <div id="search"><input id="addr" type="text" placeholder="Cím keresése…" onkeydown="if(event.key==='Enter')doSearch()" /><button onclick="doSearch()">Keresés</button></div>
        <div id="map"></div>
        <script>
        var map=L.map('map',{scrollWheelZoom:true,touchZoom:true,doubleClickZoom:true}).setView([__CENTER__],__ZOOM__); map.scrollWheelZoom.enable();
        L.tileLayer('https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png',{maxZoom:19,attribution:'&copy; OpenStreetMap'}).addTo(map);
        var pts=[],markers=[],poly=null,editMode=false;
        function ll(){return pts.map(function(p){return [p.lat,p.lng];});}
        function redraw(){ if(poly){map.removeLayer(poly);poly=null;} markers.forEach(function(m){map.removeLayer(m);}); markers=[];
         if(pts.length>=2){poly=L.polygon(ll(),{color:'__MAINCOLOR__',weight:__MAINWEIGHT__,dashArray:'__MAINDASH__',fillColor:'__MAINCOLOR__',fillOpacity:0.2}).addTo(map);}
         if(editMode){pts.forEach(function(p,i){var m=L.marker([p.lat,p.lng],{draggable:true});m.addTo(map);
           m.on('drag',function(e){pts[i]={lat:e.latlng.lat,lng:e.latlng.lng};if(poly)poly.setLatLngs(ll());});
           m.on('dragend',redraw); m.on('dblclick',function(){pts.splice(i,1);redraw();}); markers.push(m);});} }
        map.on('click',function(e){if(editMode){pts.push({lat:e.latlng.lat,lng:e.latlng.lng});redraw();}});
        function setEdit(v){editMode=v;redraw();}
        function clearPolygon(){pts=[];redraw();}
        function getPolygon(){return pts.map(function(p){return p.lat+','+p.lng;}).join(';');}
        function parse(s){return (s||'').split(';').filter(function(x){return x;}).map(function(x){var a=x.split(',');return {lat:parseFloat(a[0]),lng:parseFloat(a[1])};});}
        pts=parse("__INITIAL__"); if(pts.length){try{map.fitBounds(L.latLngBounds(ll()).pad(0.2));}catch(e){}} redraw();
        function doSearch(){var q=document.getElementById('addr').value;if(!q)return;
         fetch('https://nominatim.openstreetmap.org/search?format=json&limit=1&q='+encodeURIComponent(q)).then(function(r){return r.json();}).then(function(d){if(d&&d.length)map.setView([parseFloat(d[0].lat),parseFloat(d[0].lon)],14);});}
        </script></body></html>
        """;
    // Territory map: congregation polygon + territory boundaries with names; optionally
    // editable (drag vertices, click empty map to add, double-click to remove) like MapTemplate.
    private const string SubMapTemplate = """
        <!DOCTYPE html><html><head>
        <meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no" />
        <link rel="stylesheet" href="https://unpkg.com/leaflet@1.9.4/dist/leaflet.css" />
        <script src="https://unpkg.com/leaflet@1.9.4/dist/leaflet.js"></script>
        <style> html,body,#map{height:100%;margin:0;padding:0;}
         .tlabel{background:rgba(255,255,255,.75);border:none;box-shadow:none;font-weight:bold;font-size:12px;padding:0 3px;}
         #search{position:absolute;z-index:1000;top:8px;left:50px;right:8px;max-width:320px;}
         #search input{width:68%;padding:6px 8px;font-size:14px;border:1px solid #888;border-radius:4px;}
         #search button{padding:6px 10px;font-size:14px;}
         #ovpanel{position:absolute;z-index:1000;left:8px;bottom:8px;background:rgba(255,255,255,.92);border:1px solid #999;border-radius:6px;padding:6px 8px;display:flex;align-items:center;gap:6px;font:13px system-ui;box-shadow:0 1px 4px rgba(0,0,0,.25);}
         #ovpanel button{padding:5px 9px;font-size:14px;border:1px solid #888;border-radius:4px;background:#fff;cursor:pointer;}
         #ovpanel input[type=range]{width:80px;vertical-align:middle;} </style>
        </head><body>
        <div id="search"><input id="addr" type="text" placeholder="Cím keresése…" onkeydown="if(event.key==='Enter')doSearch()" /><button onclick="doSearch()">Keresés</button></div>
        <div id="map"></div>
        <script>
        var MAIN="__MAIN__", TERRS=__TERRS__, EDIT=__EDIT__, EDITPTS="__EDITPTS__", NOFIT=__NOFIT__;
        var map=L.map('map',{scrollWheelZoom:true,touchZoom:true,doubleClickZoom:true}).setView([__CENTER__],__ZOOM__); map.scrollWheelZoom.enable();
        L.tileLayer('https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png',{maxZoom:19,attribution:'&copy; OpenStreetMap'}).addTo(map);
        function parse(s){return (s||'').split(';').filter(function(x){return x;}).map(function(x){var a=x.split(',');return [parseFloat(a[0]),parseFloat(a[1])];});}
        var allLL=[], selLL=[];
        var mainLL=parse(MAIN); if(mainLL.length>=2){L.polygon(mainLL,{color:'__MAINCOLOR__',weight:__MAINWEIGHT__,fill:false,dashArray:'__MAINDASH__'}).addTo(map); allLL=allLL.concat(mainLL);}
        TERRS.forEach(function(t){var p=parse(t.p); if(p.length>=2){
          var pl=L.polygon(p,{color:t.sel?'#1B66C9':'__AREACOLOR__',weight:t.sel?(__AREAWEIGHT__+3):__AREAWEIGHT__,dashArray:t.sel?'':'__AREADASH__',fillColor:t.sel?'#3A8DE0':'__AREACOLOR__',fillOpacity:t.sel?0.4:0.28}).addTo(map);
          pl.bindTooltip(t.n,{permanent:true,direction:'center',className:'tlabel'}); allLL=allLL.concat(p); if(t.sel){selLL=selLL.concat(p);} }});
        var pts=[],markers=[],poly=null;
        function ll(){return pts.map(function(p){return [p.lat,p.lng];});}
        function redraw(){ if(poly){map.removeLayer(poly);poly=null;} markers.forEach(function(m){map.removeLayer(m);}); markers=[];
         if(pts.length>=2){poly=L.polygon(ll(),{color:'__AREACOLOR__',weight:__AREAWEIGHT__,dashArray:'__AREADASH__',fillColor:'__AREACOLOR__',fillOpacity:0.25}).addTo(map);}
         pts.forEach(function(p,i){var m=L.marker([p.lat,p.lng],{draggable:true});m.addTo(map);
           m.on('drag',function(e){pts[i]={lat:e.latlng.lat,lng:e.latlng.lng};if(poly)poly.setLatLngs(ll());});
           m.on('dragend',redraw); m.on('dblclick',function(){pts.splice(i,1);redraw();}); markers.push(m);}); }
        var ovAlign=false;
        if(EDIT){ map.on('click',function(e){if(ovAlign)return;pts.push({lat:e.latlng.lat,lng:e.latlng.lng});redraw();});
         pts=(EDITPTS||'').split(';').filter(function(x){return x;}).map(function(x){var a=x.split(',');return {lat:parseFloat(a[0]),lng:parseFloat(a[1])};});
         redraw(); selLL=ll(); }

        // ── Térképkártya-alátét: észak-fent OSM-render, elég eltolni + méretezni, hogy az utcák fedjék egymást ──
        var OVERLAY="__OVERLAYIMG__";
        var ov=null, ovC=null, ovH=null, ovAspect=1;
        function ovBounds(){return [[ovC.lat-ovH.lat,ovC.lng-ovH.lng],[ovC.lat+ovH.lat,ovC.lng+ovH.lng]];}
        function ovOpacity(){var e=document.getElementById('ovop');return e?parseFloat(e.value):0.55;}
        function ovInit(){ var c=map.getCenter(), b=map.getBounds();
         var halfLng=(b.getEast()-b.getWest())*0.30;                       // ~60% of the view wide
         var halfLat=halfLng*Math.cos(c.lat*Math.PI/180)/ovAspect;         // keep the card's pixel aspect
         ovC=c; ovH={lat:halfLat,lng:halfLng};
         ov=L.imageOverlay(OVERLAY,ovBounds(),{opacity:ovOpacity(),interactive:false,zIndex:350}).addTo(map); }
        function ovScale(f){ if(!ovH)return; ovH={lat:ovH.lat*f,lng:ovH.lng*f}; if(ov)ov.setBounds(ovBounds()); }
        function setAlign(v){ ovAlign=v;
         if(v){map.dragging.disable();map.scrollWheelZoom.disable();map.doubleClickZoom.disable();}
         else{map.dragging.enable();map.scrollWheelZoom.enable();}
         var bt=document.getElementById('alignbtn'); if(bt){bt.style.background=v?'#1B66C9':'#fff'; bt.style.color=v?'#fff':'#000';}
         document.getElementById('map').style.cursor=v?'move':''; }
        function ovToggle(){ if(!ov)return; var vis=ov._map; if(vis){map.removeLayer(ov);} else {ov.addTo(map);} }
        if(EDIT&&OVERLAY){
          var img=new Image();
          img.onload=function(){ ovAspect=img.width/img.height; ovInit();
            var p=document.createElement('div'); p.id='ovpanel';
            p.innerHTML='<button id="alignbtn" onclick="setAlign(!ovAlign)" title="Igazítás módban told/görgesd a kártyát">✥ Igazítás</button>'
             +'<button onclick="ovScale(1.1)" title="Nagyítás">＋</button><button onclick="ovScale(0.9)" title="Kicsinyítés">－</button>'
             +'<span>átlátsz.</span><input id="ovop" type="range" min="0.15" max="0.9" step="0.05" value="0.55" oninput="if(ov)ov.setOpacity(parseFloat(this.value))">'
             +'<button onclick="ovToggle()" title="Kártya be/ki">🖼</button>';
            document.body.appendChild(p);
            // In align mode, drag pans the card and wheel scales it (map itself is frozen).
            var drag=false,last=null;
            map.on('mousedown',function(e){if(ovAlign){drag=true;last=e.latlng;}});
            map.on('mousemove',function(e){if(ovAlign&&drag&&last&&ov){ovC=L.latLng(ovC.lat+(e.latlng.lat-last.lat),ovC.lng+(e.latlng.lng-last.lng));last=e.latlng;ov.setBounds(ovBounds());}});
            map.on('mouseup',function(){drag=false;last=null;});
            document.getElementById('map').addEventListener('wheel',function(e){if(ovAlign){e.preventDefault();ovScale(e.deltaY<0?1.05:0.95);}},{passive:false});
           };
          img.src=OVERLAY;
        }
        function getPolygon(){return pts.map(function(p){return p.lat+','+p.lng;}).join(';');}
        function getView(){var c=map.getCenter();return c.lat+','+c.lng+'@'+map.getZoom();}
        if(!NOFIT){var fitLL = selLL.length? selLL : allLL;
        if(fitLL.length){try{map.fitBounds(L.latLngBounds(fitLL).pad(0.3));}catch(e){}}}
        function doSearch(){var q=document.getElementById('addr').value;if(!q)return;
         fetch('https://nominatim.openstreetmap.org/search?format=json&limit=1&q='+encodeURIComponent(q)).then(function(r){return r.json();}).then(function(d){if(d&&d.length)map.setView([parseFloat(d[0].lat),parseFloat(d[0].lon)],14);});}
        </script></body></html>
        """;

    private sealed partial class TerritoryScope
    {
        /// <summary>
        /// Declared explicitly so a parameterless constructor stays available; C# drops the
        /// implicit one once any other constructor exists.
        /// </summary>
        public TerritoryScope()
        {
        }
    }

    /// <summary>
    /// Members take the values 0 to 4 in declaration order.
    /// </summary>
    private enum SortCol { Number, City, Holder, Out, Done }

    private readonly ObservableCollection<TerritoryRow> _rows = new();
    private readonly ObservableCollection<TerritoryAddressRow> _addressRows = new();
    private string _center = DefaultCenter;
    private int _zoom = DefaultZoom;
    private string _mainPoints = "";

    // Cached full data for the dashboard.
    private List<Territory> _allTerritories = new();
    private List<string> _categories = new();
    private List<TerritoryAssignment> _assignments = new();
    private List<Person> _people = new();
    private Dictionary<Guid, string> _personName = new();
    private int _dashPeriodMonths = 6;
    private List<string> _catItems = new() { "Minden kategória" };
    private readonly List<string> _statusItems = new()
    {
        "Minden terület",
        "Elérhető",
        "Bemunkálás alatt",
        "Lejárt terület",
        "Nem munkálták 6 hónapja",
        "Nem munkálták 12 hónapja"
    };
    private List<string> _infoCatItems = new() { "Nincs kategória" };
    private readonly List<string> _assignTypeItems = new() { "Személyesen", "Levél", "Telefon" };
    private readonly List<string> _visibilityItems = new() { "Gyülekezet", "Szántóföldi csoportok", "Család", "Személyek" };
    private int _activeRightTab = 1;
    private string _editOverlayUri = "";
    private string _mainColor = "#2E6E8E";
    private int _mainWeight = 3;
    private string _areaColor = "#C0392B";
    private int _areaWeight = 2;

    public TerritoriesPage(CongregationRepositoryProvider repositoryProvider, SyncCoordinator syncCoordinator)
    {
        BindingContext = this;
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _syncCoordinator = syncCoordinator;
        LoadColumnWidths();
        LoadBoundaryStyles();
        if (Application.Current is not null)
        {
            Application.Current.RequestedThemeChanged += (_, _) => RebuildList();
        }
        TerritoryList.ItemTemplate = BuildDataTemplate();
        TerritoryList.ItemsSource = _rows;
        AddressList.ItemTemplate = CreateAddressRowTemplate();
        AddressList.ItemsSource = _addressRows;
        UpdateSortIndicators();
        InfoAssignTypeButton.Text = _assignTypeItems[0];
        VisibilityPicker.ItemsSource = _visibilityItems;
        InfoCategoryButton.Text = _infoCatItems[0];
        ShowRightTab(1);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!_mainLoaded)
        {
            _mainLoaded = true;
            await LoadEditorMapAsync();
        }
        await LoadSubAsync();
        if (DashboardView.IsVisible)
        {
            PopulateDashboard();
        }
        SetupKeyboardNav();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        TeardownKeyboardNav();
        PushSoon();
    }

    private async void PushSoon()
    {
        try { await _syncCoordinator.PushIfConfiguredAsync(); } catch { /* best-effort */ }
    }

    private async void OnUploadAllImages(object? s, EventArgs e)
    {
        var confirm = await DisplayAlert(
            "Képek szinkronizálása",
            "Az összes meglévő területkép tömörítése és feltöltésre jelölése, hogy a mobil OFFLINE is lássa a térképet. Folytatod?",
            "Igen", "Mégse");
        if (!confirm) return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var all = await repo.GetAllTerritoriesAsync();
            int done = 0;
            long bytesBefore = 0, bytesAfter = 0;
            foreach (var t in all)
            {
                var img = await repo.GetTerritoryImageAsync(t.Id);
                if (img is null || img.Data.Length == 0) continue;
                var compressed = await Task.Run(() => CompressForSync(img.Data));
                bytesBefore += img.Data.Length;
                bytesAfter += compressed.Length;
                await repo.SaveTerritoryImageAsync(new Congregation.Core.Entities.TerritoryImage
                {
                    TerritoryId = t.Id,
                    Data = compressed,
                    FileName = img.FileName ?? "terkep.jpg",
                    UpdatedAt = DateTimeOffset.UtcNow,
                    UpdatedBy = Guid.Empty
                });
                done++;
            }
            PushSoon();
            await DisplayAlert("Kész",
                $"{done} területkép tömörítve ({bytesBefore/1024.0/1024.0:0.0} MB → "
                + $"{bytesAfter/1024.0/1024.0:0.0} MB) és feltöltésre jelölve.\n"
                + "A szinkronizálás a háttérben feltölti — nagyobb mennyiségnél ez pár percig tarthat.",
                "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    /// <summary>Kicsinyíti (max ~1600 px) és JPEG-be tömöríti a területképet a szinkronhoz.
    /// Ha valamiért nagyobb lenne, visszaadja az eredetit.</summary>
    private static byte[] CompressForSync(byte[] raw)
    {
        try
        {
#if !(IOS || MACCATALYST)
            // MAUI's net10.0 PlatformImage decodes nothing; SkiaSharp does the same re-encoding.
            using var bmp = SkiaSharp.SKBitmap.Decode(raw);
            if (bmp is null) return raw;
            var k = Math.Min(1f, 1600f / Math.Max(bmp.Width, bmp.Height));
            using var sized = k < 1f ? bmp.Resize(new SkiaSharp.SKImageInfo((int)(bmp.Width * k), (int)(bmp.Height * k)), SkiaSharp.SKSamplingOptions.Default) : bmp.Copy();
            using var jpeg = SkiaSharp.SKImage.FromBitmap(sized).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 70);
            var encoded = jpeg.ToArray();
            return encoded.Length > 0 && encoded.Length < raw.Length ? encoded : raw;
#else
            using var ms = new MemoryStream(raw);
            var img = Microsoft.Maui.Graphics.Platform.PlatformImage.FromStream(ms);
            const float maxDim = 1600f;
            float scaled = Math.Max(img.Width, img.Height);
            if (scaled > maxDim)
            {
                var scale = maxDim / scaled;
                img = img.Resize(img.Width * scale, img.Height * scale, Microsoft.Maui.Graphics.ResizeMode.Fit, true);
            }
            using var outMs = new MemoryStream();
            img.Save(outMs, Microsoft.Maui.Graphics.ImageFormat.Jpeg, 0.70f);
            var result = outMs.ToArray();
            return result.Length > 0 && result.Length < raw.Length ? result : raw;
#endif
        }
        catch
        {
            return raw;
        }
    }

    private void SetupKeyboardNav()
    {
#if IOS || MACCATALYST
        KeyPressApplication.ArrowHandler = delta => MainThread.BeginInvokeOnMainThread(() => SelectRelative(delta));
#endif
    }

    private void TeardownKeyboardNav()
    {
#if IOS || MACCATALYST
        KeyPressApplication.ArrowHandler = null;
#endif
    }

    private void SelectRelative(int delta)
    {
        if (_rows.Count == 0) return;
        var current = TerritoryList.SelectedItem as TerritoryRow;
        var index = current is null ? -1 : _rows.IndexOf(current);
        // No selection yet: Down/Right→first, Up/Left→last. Otherwise step + clamp.
        int next = index < 0
            ? (delta > 0 ? 0 : _rows.Count - 1)
            : Math.Clamp(index + delta, 0, _rows.Count - 1);
        if (next == index) return;
        var target = _rows[next];
        TerritoryList.SelectedItem = target;
        try { TerritoryList.ScrollTo(target, animate: false); } catch { /* best-effort */ }
    }

    private void ActivateTab(int tab)
    {
        Tab1Content.IsVisible = tab == 1;
        Tab2Content.IsVisible = tab == 2;
    }

    private void OnNavList(object? s, TappedEventArgs e) => ShowSection(2, "Területek listája és térképe");
    private void OnNavMain(object? s, TappedEventArgs e) => ShowSection(1, "Főterület térkép");
    private void OnNavStyle(object? s, TappedEventArgs e) => OnBoundaryStyle(s, e);
    private void OnNavImport(object? s, TappedEventArgs e) => OnOpenImportExport(s, e);

    private async void ShowSection(int tab, string title)
    {
        DashboardView.IsVisible = false;
        ActivateTab(tab);
        SectionTitle.Text = title;
        BackButton.IsVisible = true;
        await Task.Delay(60); // let the host become visible/sized before loading the map
        if (tab == 1)
        {
            MapView.Source = new HtmlWebViewSource { Html = BuildEditorHtml(_center, _zoom, _mainPoints) };
        }
        else
        {
            RebuildSubMap();
        }
    }

    private void OnBackToDashboard(object? s, EventArgs e)
    {
        Tab1Content.IsVisible = false;
        Tab2Content.IsVisible = false;
        DashboardView.IsVisible = true;
        BackButton.IsVisible = false;
        SectionTitle.Text = "Területek";
        PopulateDashboard();
    }

    private async void OnDashPeriod(object? s, EventArgs e)
    {
        int idx = await PickIndexAsync("Időszak", DashPeriods.Select(p => $"{p} hónap").ToList());
        if (idx < 0) return;
        _dashPeriodMonths = DashPeriods[idx];
        PopulateDashboard();
    }

    private async void OnDashAssign(object? s, EventArgs e)
    {
        int idx = await PickIndexAsync("Kiadás módja", new List<string> { "Minden mód", "Személyesen", "Levél", "Telefon" });
        if (idx < 0) return;
        _dashAssignIndex = idx;
        PopulateDashboard();
    }

    private async void OnDashCategory(object? s, EventArgs e)
    {
        var items = new List<string> { "Minden kategória" };
        items.AddRange(_categories);
        int idx = await PickIndexAsync("Kategória", items);
        if (idx < 0) return;
        _dashCatIndex = idx;
        PopulateDashboard();
    }

    private void PopulateDashboard()
    {
        DashPeriodButton.Text = $"⏱  {_dashPeriodMonths} hónap";
        DashAssignButton.Text = _dashAssignIndex switch { 1 => "Személyesen", 2 => "Levél", 3 => "Telefon", _ => "Minden mód" };
        DashCategoryButton.Text = _dashCatIndex > 0 && _dashCatIndex - 1 < _categories.Count ? _categories[_dashCatIndex - 1] : "Minden kategória";
        StatusHeaderLabel.Text = $"ÁLLAPOT ({_dashPeriodMonths} HÓNAP)";

        var todayD = DateOnly.FromDateTime(DateTime.Today);
        var cutoff = todayD.AddMonths(-_dashPeriodMonths);
        var chartMonths = Math.Min(_dashPeriodMonths, 12);
        var firstMonth = new DateOnly(todayD.Year, todayD.Month, 1).AddMonths(-(chartMonths - 1));

        // Apply the active filters.
        var cat = _dashCatIndex > 0 && _dashCatIndex - 1 < _categories.Count ? _categories[_dashCatIndex - 1] : null;
        IEnumerable<Territory> filtered = _allTerritories;
        if (cat is not null) filtered = filtered.Where(t => string.Equals(t.Category, cat, StringComparison.Ordinal));
        if (_dashAssignIndex > 0) filtered = filtered.Where(t => (int)t.AssignmentType == _dashAssignIndex);
        var list = filtered.ToList();
        int total = list.Count;

        int assigned = 0, done = 0, notAssigned = 0, expired = 0;
        var durations = new List<int>();
        var monthly = new int[chartMonths];
        var recentDone = new List<(Territory t, DateOnly r)>();
        var nextAssign = new List<(Territory t, DateOnly? lastReturned)>(); // not-assigned → last returned

        foreach (var t in list)
        {
            var ta = _assignments.Where(x => x.TerritoryId == t.Id).ToList();
            var active = ta.FirstOrDefault(x => x.DateReturned is null);
            var lastReturned = ta.Where(x => x.DateReturned is not null).Max(x => x.DateReturned);

            foreach (var a in ta)
            {
                if (a.DateReturned is { } r)
                {
                    int days = r.DayNumber - a.DateOut.DayNumber;
                    if (days >= 0) durations.Add(days);
                    if (r >= firstMonth)
                    {
                        int idx = (r.Year - firstMonth.Year) * 12 + (r.Month - firstMonth.Month);
                        if (idx >= 0 && idx < chartMonths) monthly[idx]++;
                    }
                    if (r >= cutoff) recentDone.Add((t, r));
                }
            }

            if (active is not null)
            {
                assigned++;
                if (active.DateOut.DayNumber < todayD.AddDays(-120).DayNumber) expired++;
            }
            else
            {
                if (lastReturned is { } lr && lr >= cutoff) done++;
                else
                {
                    notAssigned++;
                    nextAssign.Add((t, lastReturned));
                }
            }
        }

        int inProgress = assigned;
        int avgDays = durations.Count > 0 ? (int)Math.Round(durations.Average()) : 0;
        double monthsPerWork = (double)done / _dashPeriodMonths;
        int estMonths = monthsPerWork > 0 ? (int)Math.Ceiling(total / monthsPerWork) : 0;
        int donePct = total > 0 ? (int)Math.Round(done * 100.0 / total) : 0;

        TotalLabel.Text = total.ToString();
        AssignedLabel.Text = assigned.ToString();
        NotAssignedLabel.Text = (total - assigned).ToString();
        DoneLabel.Text = $"{done} ({donePct}%)";
        InProgressLabel.Text = inProgress.ToString();
        NotWorkedLabel.Text = notAssigned.ToString();
        AvgTimeLabel.Text = avgDays > 0 ? $"{avgDays} nap" : "—";
        EstTimeLabel.Text = estMonths > 0 ? $"{estMonths} hónap" : "—";

        ExpiredLabel.Text = expired.ToString();

        NextAssignHost.Children.Clear();
        foreach (var (t, lastReturned) in nextAssign.OrderBy(x => x.lastReturned ?? DateOnly.MinValue).Take(10))
            NextAssignHost.Children.Add(DashRow(TerrLabel(t)));
        if (NextAssignHost.Children.Count == 0) NextAssignHost.Children.Add(DashRow("—"));

        RecentDoneHost.Children.Clear();
        foreach (var (t, r) in recentDone.OrderByDescending(x => x.r).Take(10))
            RecentDoneHost.Children.Add(DashRow(TerrLabel(t)));
        if (RecentDoneHost.Children.Count == 0) RecentDoneHost.Children.Add(DashRow("—"));

        var monthLabels = Enumerable.Range(0, chartMonths).Select(i => HuMonthShort(firstMonth.AddMonths(i).Month)).ToArray();
        StatsChartView.Source = new HtmlWebViewSource { Html = BuildStatsChartHtml(monthLabels, monthly, done, inProgress, notAssigned) };
    }

    private static string TerrLabel(Territory t) =>
        string.IsNullOrWhiteSpace(t.CityArea) ? t.Number : $"{t.Number} ({t.CityArea})";

    private static Label DashRow(string text) => new()
    {
        Text = text,
        FontSize = FontScale.Get(12.5),
        TextColor = Application.Current?.RequestedTheme == AppTheme.Dark
            ? Microsoft.Maui.Graphics.Color.FromArgb("#CFCFE0")
            : Microsoft.Maui.Graphics.Color.FromArgb("#333333")
    };

    private static string HuMonthShort(int m) => m switch
    {
        1 => "jan", 2 => "feb", 3 => "márc", 4 => "ápr", 5 => "máj", 6 => "jún",
        7 => "júl", 8 => "aug", 9 => "szept", 10 => "okt", 11 => "nov", 12 => "dec",
        _ => ""
    };

    private string BuildStatsChartHtml(string[] monthLabels, int[] monthly, int done, int inProgress, int notWorked)
    {
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        return StatsChartTemplate
            .Replace("__LABELS__", "[" + string.Join(",", monthLabels.Select(l => "\"" + l + "\"")) + "]")
            .Replace("__MONTHLY__", "[" + string.Join(",", monthly) + "]")
            .Replace("__DONE__", done.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("__INPROGRESS__", inProgress.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("__NOTWORKED__", notWorked.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("__TEXT__", dark ? "#DDDDDD" : "#333333")
            .Replace("__GRID__", dark ? "#333333" : "#E5E5E5")
            .Replace("__BG__", dark ? "#1F1F2B" : "#FFFFFF");
    }

    private async void OnOpenImportExport(object? s, EventArgs e) => await Navigation.PushAsync(new TerritoryImportExportPage(_repositoryProvider));

    private async void OnLoadKml(object? s, EventArgs e)
    {
        try
        {
            var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".kml" } },
                { DevicePlatform.MacCatalyst, new[] { "public.data" } },
                { DevicePlatform.macOS, new[] { "public.data" } },
                { DevicePlatform.iOS, new[] { "public.data" } },
                { DevicePlatform.Android, new[] { "application/vnd.google-earth.kml+xml", "application/xml", "text/xml", "*/*" } },
            });

            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "KML fájl kiválasztása",
                FileTypes = fileTypes,
            });
            // Null means the user cancelled the picker.
            if (result == null) return;

            string kml;
            using (var stream = File.OpenRead(result.FullPath))
            using (var reader = new StreamReader(stream)) kml = await reader.ReadToEndAsync();

            var points = ParseKmlToPoints(kml);
            if (points == null)
            {
                await DisplayAlert("Nem sikerült", "A KML fájlban nem található terület-poligon (legalább 3 koordináta).", "OK");
                return;
            }

            var repo = await _repositoryProvider.GetRepositoryAsync();
            // This always overwrites the one main boundary stored under MainId.
            await repo.SaveTerritoryBoundaryAsync(new TerritoryBoundary
            {
                Id = TerritoryBoundary.MainId, Kind = TerritoryKind.Main, Name = "Főterület",
                PointsText = points, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
            });
            _mainPoints = points;
            MapView.Source = new HtmlWebViewSource { Html = BuildEditorHtml(_center, _zoom, _mainPoints) };
            await DisplayAlert("Betöltve", "A területhatár betöltve a KML fájlból.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private static string? ParseKmlToPoints(string kml)
    {
        System.Xml.Linq.XDocument doc;
        try { doc = System.Xml.Linq.XDocument.Parse(kml); } catch { return null; }
        // Only the first coordinates element in the document is used. The element is matched by
        // local name, so it is found whatever KML namespace the file declares.
        var coordEl = doc.Descendants().FirstOrDefault(el => el.Name.LocalName == "coordinates");
        if (coordEl == null) return null;

        var pts = new List<string>();
        // Points are separated by any whitespace, and the values inside a point by commas. Tokens
        // that do not start with two parseable numbers are skipped without an error.
        foreach (var tok in coordEl.Value.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = tok.Split(',');
            if (parts.Length >= 2
                && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat))
            {
                // KML writes each point as "lon,lat[,alt]" while the stored text is "lat,lon" with
                // invariant culture, so "19.04,47.49,0" becomes "47.49,19.04" and any altitude is
                // dropped.
                pts.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{lat},{lon}"));
            }
        }
        // Three points are the minimum for a polygon. A null result also covers XML that cannot be
        // parsed and a file with no coordinates element; otherwise the points are joined with ';'.
        if (pts.Count < 3) return null;
        return string.Join(";", pts);
    }

    private async void OnToggleEdit(object? s, EventArgs e)
    {
        _editing = !_editing;
        // The map's edit mode is switched before the buttons, so the UI changes only after the
        // script call succeeds.
        await MapView.EvaluateJavaScriptAsync($"setEdit({(_editing ? "true" : "false")})");
        EditButton.Text = _editing ? "✔ Kész" : "✏ Szerkesztés";
        SaveButton.IsVisible = _editing;
        ClearButton.IsVisible = _editing;
        HintLabel.Text = _editing
            ? "Kattints a térképre pont hozzáadásához, húzd a pontokat, dupla kattintás töröl. Végül: Mentés."
            : "A „Szerkesztés” gombbal rajzolhatod meg a területhatárt.";
    }

    private async void OnClear(object? s, EventArgs e)
    {
        if (!await DisplayAlert("Törlés", "Biztosan törlöd a megrajzolt határt?", "Törlés", "Mégse")) return;
        await MapView.EvaluateJavaScriptAsync("clearPolygon()");
    }

    private async void OnSave(object? s, EventArgs e)
    {
        try
        {
            var raw = await MapView.EvaluateJavaScriptAsync("getPolygon()");
            var points = CleanJsString(raw);

            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveTerritoryBoundaryAsync(new TerritoryBoundary
            {
                Id = TerritoryBoundary.MainId, Kind = TerritoryKind.Main, Name = "Főterület",
                PointsText = string.IsNullOrWhiteSpace(points) ? null : points,
                UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
            });
            _mainPoints = points;
            await DisplayAlert("Mentve", "A területhatár elmentve.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async Task LoadSubAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();

            var terrs = await repo.GetAllTerritoriesAsync();
            _allTerritories = terrs.OrderBy(t => t.Number, StringComparer.CurrentCultureIgnoreCase).ToList();

            var assigns = await repo.GetAllTerritoryAssignmentsAsync();
            _assignments = assigns.ToList();

            var people = await repo.GetAllPeopleAsync();
            // Csak aktív személyek
            _people = people.Where(p => p.Status == PersonStatus.Active)
                            .OrderBy(p => p.LastName ?? p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
            AssignPersonPicker.ItemsSource = _people.Select(p => p.DisplayName).ToList();

            // név térkép — minden személy
            var allPeople = await repo.GetAllPeopleAsync();
            // This map includes inactive people so that past holders still show a name.
            // ToDictionary throws if two people share an Id.
            _personName = allPeople.ToDictionary(p => p.Id, p => p.DisplayName);

            var cats = await repo.GetAllTerritoryCategoriesAsync();
            var infoCategory = _infoCatIndex > 0 && _infoCatIndex <= _categories.Count ? _categories[_infoCatIndex - 1] : null;
            _categories = cats.Select(c => c.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

            _catItems = new List<string>(_categories);
            _catItems.Insert(0, "Minden kategória");
            // The saved filter index can point past the end when categories were deleted, so it
            // falls back to "all categories".
            if (_catIndex < 0 || _catIndex >= _catItems.Count) _catIndex = 0;
            CategoryButton.Text = _catItems[_catIndex];

            StatusButton.Text = _statusItems[_statusIndex];

            // kiadással kapcsolatos adatok kategória lenyílóhoz (első elem: nincs)
            var infoCats = new List<string> { "Nincs kategória" };
            infoCats.AddRange(_categories);
            _infoCatItems = infoCats;
            // The territory's category stays the same name after the sorted list changes.
            _infoCatIndex = infoCategory is null ? 0 : _categories.IndexOf(infoCategory) + 1;
            InfoCategoryButton.Text = _infoCatItems[_infoCatIndex];

            RebuildList();
            RebuildSubMap(null, autoZoom: false);
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private void RebuildList()
    {
        // Index 0 is the "all categories" entry, so it applies no filter.
        var cat = _catIndex > 0 ? _catItems[_catIndex] : null;
        var status = _statusIndex;
        var search = (SearchEntry.Text ?? "").Trim();
        var today = DateOnly.FromDateTime(DateTime.Today);

        var rows = new List<TerritoryRow>();
        foreach (var t in _allTerritories)
        {
            if (cat is not null && !string.Equals(t.Category, cat, StringComparison.CurrentCultureIgnoreCase)) continue;
            if (search.Length > 0
                && !(t.Number?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)
                && !(t.Name?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)
                && !(t.CityArea?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)) continue;

            var asg = _assignments.Where(a => a.TerritoryId == t.Id).ToList();
            // An open assignment is one with no DateReturned. If there are several, the one with the
            // latest DateOut is treated as the current holder.
            var open = asg.Where(a => a.DateReturned == null).OrderByDescending(a => a.DateOut).FirstOrDefault();
            // Max over nullable dates returns null when the territory was never returned, and the
            // status filters below rely on that null.
            var last = asg.Where(a => a.DateReturned != null).Max(a => a.DateReturned);

            if (!PassesStatusFilter(status, open, last, today)) continue;

            rows.Add(new TerritoryRow
            {
                TerritoryId = t.Id,
                Number = t.Number,
                CityArea = t.CityArea ?? "",
                Holder = open != null ? _personName.GetValueOrDefault(open.PersonId, "?") : "",
                DateOutText = open?.DateOut.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) ?? "",
                DateReturnedText = open == null && last != null ? last.Value.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) : "",
                BaseBg = Application.Current?.RequestedTheme == AppTheme.Dark
                    ? (open != null ? Color.FromArgb("#3A2E4A") : Color.FromArgb("#242432"))
                    : (open != null ? Color.FromArgb("#EDE3F5") : Colors.White),
            });
        }

        _rows.Clear();
        foreach (var r in Sorted(rows)) _rows.Add(r);
        CountLabel.Text = $"{_rows.Count} terület";
        // The list is rebuilt from scratch, so the selection highlight has to be applied again.
        SyncRowHighlight();
    }

    /// <summary>A kijelölt terület sorát kiemeltnek jelöli.</summary>
    private void SyncRowHighlight()
    {
        foreach (var r in _rows) r.IsSelectedRow = _selectedId is Guid id && r.TerritoryId == id;
    }

    private void OnSortNum(object? s, TappedEventArgs e) => Sort(SortCol.Number);
    private void OnSortCity(object? s, TappedEventArgs e) => Sort(SortCol.City);
    private void OnSortHolder(object? s, TappedEventArgs e) => Sort(SortCol.Holder);
    private void OnSortOut(object? s, TappedEventArgs e) => Sort(SortCol.Out);
    private void OnSortDone(object? s, TappedEventArgs e) => Sort(SortCol.Done);

    private void Sort(SortCol col)
    {
        // Tapping the active column flips the direction, and a new column always starts ascending.
        if (_sortCol == col) _sortDesc = !_sortDesc;
        else { _sortCol = col; _sortDesc = false; }
        UpdateSortIndicators();
        RebuildList();
    }

    private IEnumerable<TerritoryRow> Sorted(List<TerritoryRow> rows)
    {
        var ci = StringComparer.CurrentCultureIgnoreCase;
        // Ties on the chosen column always fall back to ascending territory number, even when the
        // main column is descending.
        IEnumerable<TerritoryRow> ByText(Func<TerritoryRow, string?> sel) => _sortDesc
            ? rows.OrderByDescending(sel, ci).ThenBy(r => NumKey(r.Number))
            : rows.OrderBy(sel, ci).ThenBy(r => NumKey(r.Number));
        return _sortCol switch
        {
            SortCol.City => ByText(r => r.CityArea),
            SortCol.Holder => ByText(r => r.Holder),
            SortCol.Out => ByText(r => r.DateOutText),
            SortCol.Done => ByText(r => r.DateReturnedText),
            _ => _sortDesc
                ? rows.OrderByDescending(r => NumKey(r.Number))
                : rows.OrderBy(r => NumKey(r.Number)),
        };
    }

    // szám (“1”, “10”, “2a”) helyes sorrendhez: a szám eleje + az eredeti szöveg
    private static (int, string) NumKey(string? s)
    {
        s ??= "";
        var i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        // A leading number sorts numerically and the full text breaks ties, so "2" < "2a" < "10".
        // Text with no leading digits, including empty or null, gets int.MaxValue and sorts after
        // every numbered item.
        return ((i > 0 && int.TryParse(s[..i], out var n)) ? n : int.MaxValue, s);
    }

    private void UpdateSortIndicators()
    {
        var d = _sortDesc ? " ▼" : " ▲";
        HdrNum.Text = "Szám" + (_sortCol == SortCol.Number ? d : "");
        HdrCity.Text = "Városrész" + (_sortCol == SortCol.City ? d : "");
        HdrHolder.Text = "Hírnök" + (_sortCol == SortCol.Holder ? d : "");
        HdrOut.Text = "Kiadva" + (_sortCol == SortCol.Out ? d : "");
        HdrDone.Text = "KÉSZ" + (_sortCol == SortCol.Done ? d : "");
    }

    /// <summary>
    /// The case numbers follow the order of _statusItems, and 0 or any unknown index means no
    /// filter. Cases 4 and 5 also match territories that were never returned, including ones that
    /// are out right now.
    /// </summary>
    private static bool PassesStatusFilter(int status, TerritoryAssignment? open, DateOnly? last, DateOnly today) => status switch
    {
        1 => open == null,                                      // Szabad
        2 => open != null,                                      // Kiadva
        3 => open != null && open.DateOut < today.AddMonths(-4),   // >4 hónapja kint
        4 => last is null || last < today.AddMonths(-6),        // >6 hónapja nem használt
        5 => last is null || last < today.AddMonths(-12),       // >1 éve nem használt
        _ => true,
    };

    // A modál megnyitásának idejére a térkép-WebView-kat elrejti és a képernyőn kívülre tolja,
    // majd visszaállítja az eredeti láthatóságot és eltolást.
    private async Task<T> WithMapsOffscreen<T>(Func<Task<T>> show)
    {
        var maps = new WebView[] { MapView, SubMapView, StatsChartView };
        var saved = maps.Select(v => (v, v.IsVisible, v.TranslationX)).ToArray();
        // The views are both hidden and moved off screen while the modal is open. The finally
        // block restores every saved visibility and offset even if the modal throws.
        foreach (var v in maps) { v.IsVisible = false; v.TranslationX = -6000; }
        try { return await show(); }
        finally { foreach (var (v, vis, x) in saved) { v.IsVisible = vis; v.TranslationX = x; } }
    }

    // Felugró listás választó modál oldalon. Visszaad -1-et, ha „Mégse”.
    private Task<int> PickIndexAsync(string title, IReadOnlyList<string> options)
        => WithMapsOffscreen(async () =>
        {
            var choice = await new OptionPickerModalPage(title, options).ShowAsync(Navigation);
            // A null choice means the user cancelled, and callers check for -1.
            return choice ?? -1;
        });

    private async void OnPickCategory(object? s, EventArgs e)
    {
        var c = await PickIndexAsync("Kategória szűrő", _catItems);
        if (c < 0) return;
        _catIndex = c; CategoryButton.Text = _catItems[_catIndex]; RebuildList();
    }

    private async void OnPickStatus(object? s, EventArgs e)
    {
        var st = await PickIndexAsync("Terület státusza", _statusItems);
        if (st < 0) return;
        _statusIndex = st; StatusButton.Text = _statusItems[_statusIndex]; RebuildList();
    }

    private async void OnPickInfoCategory(object? s, EventArgs e)
    {
        var i = await PickIndexAsync("Kategória", _infoCatItems);
        if (i < 0) return;
        _infoCatIndex = i; InfoCategoryButton.Text = _infoCatItems[i];
    }

    private async void OnPickAssignType(object? s, EventArgs e)
    {
        var i = await PickIndexAsync("Kiadás módja", _assignTypeItems);
        if (i < 0) return;
        _assignTypeIndex = i; InfoAssignTypeButton.Text = _assignTypeItems[i];
    }

    private async void OnVisibilityChanged(object? s, EventArgs e)
    {
        // No save happens while _suppressPanel is set. The picker index is cast straight to
        // TerritoryVisibility, so the picker items must follow the enum's value order.
        if (_suppressPanel) return;
        var idx = VisibilityPicker.SelectedIndex;
        if (idx < 0) return;
        _visibilityIndex = idx;
        var t = Selected;
        if (t == null) return;
        t.Visibility = (TerritoryVisibility)idx;
        t.UpdatedAt = DateTimeOffset.UtcNow;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAsync(t);
    }

    private void OnSearchChanged(object? s, TextChangedEventArgs e) => RebuildList();

    private async void OnManageCategories(object? s, EventArgs e)
    {
        var choice = await DisplayActionSheet("Kategóriák kezelése", "Mégse", null,
            new[] { "➕ Új kategória" }.Concat(_categories.Select(c => "🗑 " + c)).ToArray());
        if (string.IsNullOrEmpty(choice) || choice == "Mégse") return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        if (choice == "➕ Új kategória")
        {
            var name = await DisplayPromptAsync("Új kategória", "Add meg a kategória nevét:",
                "Hozzáadás", "Mégse", "pl. Belváros");
            if (string.IsNullOrWhiteSpace(name)) return;
            await repo.SaveTerritoryCategoryAsync(new TerritoryCategory
            {
                Id = Guid.NewGuid(), Name = name.Trim(), UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
            });
        }
        else if (choice.StartsWith("🗑 "))
        {
            // The trash icon is one surrogate pair, two UTF-16 chars, so [2..] removes it and Trim
            // removes the space.
            var name = choice[2..].Trim();
            if (!await DisplayAlert("Törlés", $"Törlöd a(z) „{name}” kategóriát?", "Törlés", "Mégse")) return;
            var cat = (await repo.GetAllTerritoryCategoriesAsync())
                .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (cat != null) await repo.DeleteTerritoryCategoryAsync(cat.Id);
        }
        // Reloading refreshes the filter list, the info category list and the rows with the
        // changed categories.
        await LoadSubAsync();
    }

    private void LoadColumnWidths()
    {
        // one-time reset so both container widths get fresh defaults
        if (Preferences.Get("terr-col-ver", 0) < 5)
        {
            foreach (var c in new[] { "num", "city", "holder", "out" })
                Preferences.Remove(ColPref + c);
            Preferences.Set("terr-col-ver", 5);
        }
        Cols.Num = new GridLength(Preferences.Get("terr-col-num", Cols.Num.Value));
        Cols.City = new GridLength(Preferences.Get("terr-col-city", Cols.City.Value));
        Cols.Holder = new GridLength(Preferences.Get("terr-col-holder", Cols.Holder.Value));
        Cols.Out = new GridLength(Preferences.Get("terr-col-out", Cols.Out.Value));
    }

    private void SaveColumnWidths()
    {
        Preferences.Set("terr-col-num", Cols.Num.Value);
        Preferences.Set("terr-col-city", Cols.City.Value);
        Preferences.Set("terr-col-holder", Cols.Holder.Value);
        Preferences.Set("terr-col-out", Cols.Out.Value);
    }

    private void OnAssignPersonChanged(object sender, EventArgs e)
    {
        if (_suppressPanel) return;
        int idx = AssignPersonPicker.SelectedIndex;
        _assignPersonId = (idx < 0 || idx >= _people.Count) ? null : _people[idx].Id;
    }

    private async void OnCheckIn(object? s, EventArgs e)
    {
        var t = Selected; if (t is null) return;
        var open = _assignments.Where(x => x.TerritoryId == t.Id && !x.DateReturned.HasValue)
                               .OrderByDescending(x => x.DateOut).FirstOrDefault();
        if (open is null) return;
        open.DateReturned = _returnDate;
        open.UpdatedAt = DateTimeOffset.UtcNow;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAssignmentAsync(open);
        // stay on the territory detail; just refresh it
        await LoadSubAsync();
        ReselectAndShow(t.Id);
    }

    // territory image (DB-backed)
    private async Task LoadImageAsync(Guid territoryId)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var img = await repo.GetTerritoryImageAsync(territoryId);
        if (img is null)
        {
            TerritoryImageView.Source = null;
            TerritoryImageView.IsVisible = false;
            NoImageLabel.IsVisible = true;
            RemoveImageButton.IsVisible = false;
        }
        else
        {
            var data = img.Data;
            TerritoryImageView.Source = ImageSource.FromStream(() => new MemoryStream(data));
            TerritoryImageView.IsVisible = true;
            NoImageLabel.IsVisible = false;
            RemoveImageButton.IsVisible = true;
        }
    }

    private async void OnAddImageFromFile(object? s, EventArgs e)
    {
        var t = Selected; if (t is null) return;
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
#if IOS || MACCATALYST
                // The image types are the platform's; net10.0 has none to offer.
                FileTypes = FilePickerFileType.Images,
#endif
                PickerTitle = "Terület képe"
            });
            if (file is null) return;
            using var stream = File.OpenRead(file.FullPath);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // compress so the territory row stays small enough to sync
            var payload = CompressForSync(ms.ToArray());
            await repo.SaveTerritoryImageAsync(new TerritoryImage
            {
                TerritoryId = t.Id,
                Data = payload,
                FileName = file.FileName,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty
            });
            await LoadImageAsync(t.Id);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private async void OnRemoveImage(object? s, EventArgs e)
    {
        var t = Selected;
        if (t is null || !await DisplayAlert("Eltávolítás", "Törlöd a terület képét?", "Törlés", "Mégse")) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeleteTerritoryImageAsync(t.Id);
        await LoadImageAsync(t.Id);
    }

    private async void OnCaptureFromMap(object? s, EventArgs e)
    {
        var t = Selected;
        if (t is null) return;
        if (string.IsNullOrWhiteSpace(t.PointsText))
        {
            await DisplayAlert("Nincs határ", "Ehhez a területhez még nincs megrajzolt határ, amiről térképet lehetne rögzíteni. Rajzold meg a „✏ Határ” gombbal, vagy tölts fel képet fájlból.", "OK");
            return;
        }
        _captureTerritoryId = t.Id;
        CaptureMapView.Source = new HtmlWebViewSource { Html = BuildCaptureHtml(t.PointsText!) };
        CaptureOverlay.IsVisible = true;
    }

    private async void OnCaptureRotateLeft(object? s, EventArgs e)
    {
        try { await CaptureMapView.EvaluateJavaScriptAsync("rotateBy(-15)"); } catch { }
    }

    private async void OnCaptureRotateRight(object? s, EventArgs e)
    {
        try { await CaptureMapView.EvaluateJavaScriptAsync("rotateBy(15)"); } catch { }
    }

    private void OnCaptureCancel(object? s, EventArgs e) => CaptureOverlay.IsVisible = false;

    private async void OnCaptureConfirm(object? s, EventArgs e)
    {
        try
        {
            await Task.Delay(500); // let the map finish rendering
#if MACCATALYST
            var png = await CaptureMapAsync(CaptureMapView);
#else
            byte[]? png = null; // the snapshot is WebKit's; elsewhere there is none
#endif
            CaptureOverlay.IsVisible = false;
            if (png is null || png.Length == 0)
            { await DisplayAlert("Nem sikerült", "A térkép rögzítése nem sikerült.", "OK"); return; }
            if (_captureTerritoryId is not { } tid) return;
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveTerritoryImageAsync(new TerritoryImage
            {
                TerritoryId = tid,
                Data = CompressForSync(png),
                FileName = "terkep.jpg",
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty
            });
            await LoadImageAsync(tid);
        }
        catch (Exception ex)
        {
            CaptureOverlay.IsVisible = false;
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private string BuildCaptureHtml(string points)
    {
        return CaptureMapTemplate
            .Replace("__PTS__", points)
            .Replace("__CENTER__", _center)
            .Replace("__ZOOM__", _zoom.ToString(CultureInfo.InvariantCulture))
            .Replace("__AREACOLOR__", _areaColor)
            .Replace("__AREAWEIGHT__", _areaWeight.ToString(CultureInfo.InvariantCulture))
            .Replace("__AREADASH__", DashArray(_areaDash));
    }

#if MACCATALYST
    private async Task<byte[]?> CaptureMapAsync(WebView webView)
    {
        if (webView.Handler?.PlatformView is not global::WebKit.WKWebView platform) return null;
        var tcs = new TaskCompletionSource<byte[]?>();
        platform.TakeSnapshot(new WKSnapshotConfiguration(), (image, error) =>
        {
            try { tcs.TrySetResult(image?.AsPNG()?.ToArray()); }
            catch { tcs.TrySetResult(null); }
        });
        return await tcs.Task;
    }
#endif

    private async void OnAddTerritory(object? s, EventArgs e)
    {
        try
        {
            var number = await DisplayPromptAsync("Új terület", "Add meg a terület számát:", "Hozzáadás", "Mégse", "pl. 1");
            if (string.IsNullOrWhiteSpace(number)) return;
            var t = new Territory { Id = Guid.NewGuid(), Number = number.Trim(), UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveTerritoryAsync(t);
            // reset filters so the new (empty-category) territory is visible, pick it;
            // stay on the list — no jump into the edit view
            _catIndex = 0; CategoryButton.Text = _catItems[0];
            _statusIndex = 0; StatusButton.Text = _statusItems[0];
            SearchEntry.Text = "";
            await LoadSubAsync();
            ReselectAndShow(t.Id);
            await DisplayAlert("Terület létrehozva", $"A(z) {t.Number}. terület létrejött. A jobb oldali térkép „✏ Határ” gombjával rajzolhatod meg a határát.", "OK");
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.ToString(), "OK"); }
    }

    private void OnDrawBoundary(object? s, EventArgs e)
    {
        if (_selectedId is { } id) BeginBoundaryEdit(id);
    }

    private async void BeginBoundaryEdit(Guid territoryId)
    {
        _editTerritoryId = territoryId;
        DrawBoundaryButton.IsVisible = false;
        SubCancelButton.IsVisible = true;
        SubSaveButton.IsVisible = true;
        _editOverlayUri = ""; // fresh overlay for this territory
        // load the territory image so it can be aligned under the polygon
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var img = await repo.GetTerritoryImageAsync(territoryId);
            if (img is not null && img.Data.Length > 0)
                _editOverlayUri = "data:" + SniffImageMime(img.Data) + ";base64," + Convert.ToBase64String(img.Data);
        }
        catch { }
        MapHint.Text = _editOverlayUri.Length > 0
            ? "Igazítás: told/görgesd a térképkártyát az utcákra. Rajzolás: kattints a határ mentén, húzd a pontokat, dupla katt töröl."
            : "Rajzold meg a határt: kattints a térképre, húzd a pontokat, dupla kattintás töröl.";
        // keep the current framing when drawing on an existing territory
        var (curCenter, curZoom) = await ReadSubViewAsync();
        RebuildSubMap(curCenter, curZoom, curCenter is not null); // edit mode: polygon tools appear
    }

    private void EndBoundaryEdit()
    {
        _editTerritoryId = null;
        _editOverlayUri = "";
        SubSaveButton.IsVisible = false;
        SubCancelButton.IsVisible = false;
        DrawBoundaryButton.IsVisible = _selectedId is not null;
        MapHint.Text = Selected is { } t ? $"{t.Number}. terület" : "Válassz egy területet, vagy hozz létre újat.";
    }

    private static string SniffImageMime(byte[] d)
    {
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "image/jpeg"; // JPEG
        return "image/png"; // PNG and anything else
    }

    // read the current map framing: (center "lat,lon", rounded zoom)
    private async Task<(string? Center, int? Zoom)> ReadSubViewAsync()
    {
        try
        {
            var v = CleanJsString(await SubMapView.EvaluateJavaScriptAsync("getView()"));
            int at = v.LastIndexOf('@');
            if (at > 0 && double.TryParse(v[(at + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return (v[..at], (int)Math.Round(z));
        }
        catch { }
        return (null, null);
    }

    private async void OnSaveBoundaryEdit(object? s, EventArgs e)
    {
        if (_editTerritoryId is not { } id) return;
        try
        {
            var points = CleanJsString(await SubMapView.EvaluateJavaScriptAsync("getPolygon()"));
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var all = await repo.GetAllTerritoriesAsync();
            var t = all.FirstOrDefault(x => x.Id == id);
            if (t is not null)
            {
                t.PointsText = string.IsNullOrWhiteSpace(points) ? null : points;
                t.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAsync(t);
            }
            EndBoundaryEdit();
            await LoadSubAsync();
            ReselectAndShow(id);
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    private async void OnCancelBoundaryEdit(object? s, EventArgs e)
    {
        EndBoundaryEdit();
        await LoadSubAsync();
    }

    private static string? NullIf(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string CleanJsString(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || raw == "null") return "";
        var s = raw.Trim();
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
        return s.Replace("\\\"", "\"").Replace("\\\\", "\\").Trim();
    }

    private static string JsEscape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static bool TryParseCoord(string text, out double value)
    {
        value = 0d;
        return !string.IsNullOrWhiteSpace(text)
            && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // 0 solid, 1 dashed, 2 dotted -> dashArray (empty = solid)
    private static string DashArray(int d) => d switch { 1 => "8,6", 2 => "2,7", _ => "" };

    private void LoadBoundaryStyles()
    {
        _mainColor = Preferences.Get("terr-main-color", _mainColor);
        _mainWeight = Preferences.Get("terr-main-weight", _mainWeight);
        _mainDash = Preferences.Get("terr-main-dash", _mainDash);
        _areaColor = Preferences.Get("terr-area-color", _areaColor);
        _areaWeight = Preferences.Get("terr-area-weight", _areaWeight);
        _areaDash = Preferences.Get("terr-area-dash", _areaDash);
    }

    private async void OnBoundaryStyle(object? s, EventArgs e)
    {
        var initial = new BoundaryStyleResult(_mainColor, _mainWeight, _mainDash, _areaColor, _areaWeight, _areaDash);
        var res = await WithMapsOffscreen<BoundaryStyleResult?>(() => new BoundaryStyleModalPage(initial).ShowAsync(Navigation));
        if (res is null) return;
        _mainColor = res.MainColor; _mainWeight = res.MainWeight; _mainDash = res.MainDash;
        _areaColor = res.AreaColor; _areaWeight = res.AreaWeight; _areaDash = res.AreaDash;
        Preferences.Set("terr-main-color", _mainColor);
        Preferences.Set("terr-main-weight", _mainWeight);
        Preferences.Set("terr-main-dash", _mainDash);
        Preferences.Set("terr-area-color", _areaColor);
        Preferences.Set("terr-area-weight", _areaWeight);
        Preferences.Set("terr-area-dash", _areaDash);
        MapView.Source = new HtmlWebViewSource { Html = BuildEditorHtml(_center, _zoom, _mainPoints) };
        await LoadSubAsync();
    }

    private string BuildEditorHtml(string center, int zoom, string initialPoints)
    {
        return MapTemplate
            .Replace("__CENTER__", center)
            .Replace("__ZOOM__", zoom.ToString(CultureInfo.InvariantCulture))
            .Replace("__INITIAL__", initialPoints)
            .Replace("__MAINCOLOR__", _mainColor)
            .Replace("__MAINWEIGHT__", _mainWeight.ToString(CultureInfo.InvariantCulture))
            .Replace("__MAINDASH__", DashArray(_mainDash));
    }

    /// <summary>
    /// Redraws the sub-map: the main boundary, every territory (the selected one highlighted) and,
    /// while a boundary is edited, its editable points and card overlay. A given centre and zoom
    /// (or preserveView) keep the framing; without autoZoom and selection the map is not fitted.
    /// </summary>
    private void RebuildSubMap(string? center = null, int? zoom = null, bool preserveView = false, bool autoZoom = true)
    {
        var terrs = string.Join(",", _allTerritories.Select(t =>
            $"{{\"n\":\"{JsEscape(t.Number)}\",\"p\":\"{JsEscape(t.PointsText ?? "")}\",\"sel\":{(t.Id == _selectedId ? "true" : "false")}}}"));
        var edit = _editTerritoryId is { } eid ? _allTerritories.FirstOrDefault(t => t.Id == eid) : null;
        bool noFit = preserveView || (!autoZoom && _selectedId is null);
        SubMapView.Source = new HtmlWebViewSource
        {
            Html = BuildSubHtml(center ?? _center, zoom ?? _zoom, _mainPoints, "[" + terrs + "]",
                _editTerritoryId is not null, edit?.PointsText ?? "", noFit, _editTerritoryId is not null ? _editOverlayUri : ""),
        };
    }

    private string BuildSubHtml(string center, int zoom, string mainPoints, string territoriesJson, bool editMode, string editPoints, bool preserveView = false, string overlayUri = "")
    {
        return SubMapTemplate
            .Replace("__CENTER__", center).Replace("__ZOOM__", zoom.ToString(CultureInfo.InvariantCulture))
            .Replace("__MAIN__", mainPoints).Replace("__TERRS__", territoriesJson)
            .Replace("__EDIT__", editMode ? "true" : "false").Replace("__EDITPTS__", editPoints)
            .Replace("__NOFIT__", preserveView ? "true" : "false")
            .Replace("__OVERLAYIMG__", overlayUri)
            .Replace("__MAINCOLOR__", _mainColor).Replace("__MAINWEIGHT__", _mainWeight.ToString(CultureInfo.InvariantCulture)).Replace("__MAINDASH__", DashArray(_mainDash))
            .Replace("__AREACOLOR__", _areaColor).Replace("__AREAWEIGHT__", _areaWeight.ToString(CultureInfo.InvariantCulture)).Replace("__AREADASH__", DashArray(_areaDash));
    }

    private static readonly Color AvailableColor = Color.FromArgb("#2E8B57");
    private static readonly Color OutColor = Color.FromArgb("#C0392B");
    private static readonly int[] DashPeriods = { 3, 6, 12, 24 };

    /// <summary>
    /// A gyülekezet koordinátáira állítja a térképet, betölti a fő határvonalat,
    /// majd megjeleníti a szerkesztőt.
    /// </summary>
    private async Task LoadEditorMapAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var profile = await repo.GetCongregationProfileAsync();
            // The map is recentred only when a profile exists and both coordinates parse;
            // otherwise the current centre and zoom are kept.
            if (profile is not null
                && TryParseCoord(profile.Latitude, out var lat)
                && TryParseCoord(profile.Longitude, out var lng))
            {
                // Formatting with the invariant culture keeps a dot as the decimal separator, so
                // the comma stays the only separator between latitude and longitude even under a
                // Hungarian locale.
                _center = string.Create(CultureInfo.InvariantCulture, $"{lat},{lng}");
                _zoom = 13;
            }

            var boundaries = await repo.GetAllTerritoryBoundariesAsync();
            // With no main boundary the empty string is passed on, so the editor opens without a
            // drawn outline.
            _mainPoints = boundaries.FirstOrDefault(b => b.Id == TerritoryBoundary.MainId)?.PointsText ?? "";
            MapView.Source = new HtmlWebViewSource { Html = BuildEditorHtml(_center, _zoom, _mainPoints) };
        }
        catch (Exception ex)
        {
            // Any failure while loading is shown to the user instead of propagating out of the
            // async method.
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    // ── Helpers ──


    /// <summary>
    /// One column spec. Either WidthPath or Width must be set; a null Width with no WidthPath
    /// throws when the template builds.
    /// </summary>
    private sealed class TerrCol(string bind, string? widthPath, GridLength? w)
    {
        public string Bind   { get; } = bind;
        public string? WidthPath { get; } = widthPath;
        public GridLength? Width { get; } = w;
    }

    /// <summary>
    /// Array order sets the column index, and the last entry gets no divider. Both date columns
    /// bind to "Out" so they always share one width.
    /// </summary>
    private static readonly TerrCol[] ColumnSpecs =
    [
        new("Number",           "Num", null),
        new("CityArea",         null,  new GridLength(1.1, GridUnitType.Star)),
        new("Holder",           null,  new GridLength(1.1, GridUnitType.Star)),
        new("DateOutText",      "Out", null),
        new("DateReturnedText", "Out", null),
    ];

    private DataTemplate BuildDataTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid { Padding = new Thickness(0, 7), ColumnSpacing = 0 };
            grid.SetBinding(BackgroundColorProperty, new Binding("RowBg"));

            // Page resources win over the application's. If neither has "TerrCols", the indexer
            // throws. This runs once per realised row.
            object terrCols = Resources.TryGetValue("TerrCols", out var res) ? res : Application.Current!.Resources["TerrCols"];

            foreach (var c in ColumnSpecs)
            {
                var def = new ColumnDefinition();
                if (c.WidthPath != null)
                    def.SetBinding(ColumnDefinition.WidthProperty, new Binding(c.WidthPath, source: terrCols));
                else
                    def.Width = c.Width!.Value;
                grid.ColumnDefinitions.Add(def);
            }

            for (int i = 0; i < ColumnSpecs.Length; i++)
            {
                var c = ColumnSpecs[i];
                // Styling is keyed on the Bind strings, so renaming a Bind changes how its column
                // looks.
                bool secondary = c.Bind is "DateOutText" or "DateReturnedText";

                var lbl = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(8, 0),
                    LineBreakMode = secondary ? LineBreakMode.NoWrap : LineBreakMode.TailTruncation,
                };
                if (c.Bind == "Number")     lbl.FontAttributes = FontAttributes.Bold;
                if (secondary)
                {
                    lbl.SetDynamicResource(Label.FontSizeProperty, "Fs11");
                    // These colours are read once when the row is built; a missing or non-Color
                    // resource throws here.
                    lbl.SetAppThemeColor(Label.TextColorProperty,
                        (Color)Application.Current!.Resources["TextSecondaryLight"],
                        (Color)Application.Current!.Resources["TextSecondaryDark"]);
                }
                else
                {
                    lbl.SetDynamicResource(Label.FontSizeProperty, "Fs12");
                    lbl.SetAppThemeColor(Label.TextColorProperty,
                        (Color)Application.Current!.Resources["TextPrimaryLight"],
                        (Color)Application.Current!.Resources["TextPrimaryDark"]);
                }
                lbl.SetBinding(Label.TextProperty, new Binding(c.Bind));

                // the last column holds its label directly, without a divider
                if (i == ColumnSpecs.Length - 1)
                {
                    lbl.SetValue(Grid.ColumnProperty, i);
                    grid.Children.Add(lbl);
                    continue;
                }

                // The inner grid lets the divider sit over the label's right edge in the same
                // cell.
                var pad = new Grid();
                pad.Children.Add(lbl);

                // divider between columns
                var sep = new BoxView
                {
                    WidthRequest = 1,
                    HorizontalOptions = LayoutOptions.End,
                };
                sep.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#B0B4BC"), Color.FromArgb("#4A4A60"));
                pad.Children.Add(sep);

                pad.SetValue(Grid.ColumnProperty, i);
                grid.Children.Add(pad);
            }
            return grid;
        });
    }

    /// <summary>
    /// One address inside a territory group card.
    /// </summary>
    private DataTemplate CreateAddressRowTemplate()
    {
        // The factory runs once per row, so each row gets its own grid and tap recognizer.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                Padding = new Thickness(12, 9),
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#23232E"));

            var tap = new TapGestureRecognizer();
            tap.Tapped += OnAddressTapped;
            // The tap handler gets the row's AddressId through CommandParameter, so it can tell
            // which address was tapped without looking up the row.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "AddressId");
            grid.GestureRecognizers.Add(tap);

            var addressLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(addressLabel, 0);
            addressLabel.SetBinding(Label.TextProperty, "Address");
            addressLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            addressLabel.SetAppThemeColor(
                Label.TextColorProperty,
                FindStaticResource("TextPrimaryLight") as Color,
                FindStaticResource("TextPrimaryDark") as Color);
            grid.Children.Add(addressLabel);

            var statusLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetColumn(statusLabel, 1);
            statusLabel.SetBinding(Label.TextProperty, "StatusText");
            statusLabel.SetDynamicResource(Label.FontSizeProperty, "Fs11_5");
            // The status colour comes from the item and does not follow the app theme.
            statusLabel.SetBinding(Label.TextColorProperty, "StatusColor");
            grid.Children.Add(statusLabel);

            return grid;
        });
    }

    /// <summary>
    /// Page resources win over application resources with the same key. Returns null when neither
    /// has the key, and the "as Color" casts then pass null.
    /// </summary>
    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    // ── Kiválasztás ──────────────────────────────────────────────────────────
    private async void OnTerritorySelected(object? s, SelectionChangedEventArgs e)
    {
        // While _editTerritoryId is set, selection changes are ignored entirely, so the right
        // panel and map stay on the territory being edited.
        if (_editTerritoryId != null) return;

        var row = e.CurrentSelection.FirstOrDefault() as TerritoryRow;
        if (row == null)
        {
            _selectedId = null;
            SyncRowHighlight();
            DeleteSelectedTerritoryButton.IsVisible = false;
            NoSelectionLabel.IsVisible = true;
            DrawBoundaryButton.IsVisible = false;
            MapHint.Text = "Válassz egy területet, vagy hozz létre újat.";
            HideAllRightPanels();
            return;
        }

        _selectedId = row.TerritoryId;
        SyncRowHighlight();

        DeleteSelectedTerritoryButton.IsVisible = true;
        NoSelectionLabel.IsVisible = false;
        DrawBoundaryButton.IsVisible = _editTerritoryId == null;
        MapHint.Text = $"{row.Number}. terület";

        await PopulateRightAsync();
        ShowRightTab(_activeRightTab);

        var selected = Selected;
        // The sub-map border is read only when the territory has no PointsText. Otherwise the map
        // is rebuilt with no border data.
        if (selected == null || string.IsNullOrWhiteSpace(selected.PointsText))
        {
            var (border, count) = await ReadSubViewAsync();
            RebuildSubMap(border, count, border != null);
        }
        else
        {
            RebuildSubMap(null, null, false);
        }
    }

    /// <summary>
    /// Selected is resolved on each access from _allTerritories. It is null when _selectedId is
    /// null or no loaded territory has that id.
    /// </summary>
    private Territory? Selected => _allTerritories.FirstOrDefault(t => t.Id == _selectedId);

    private async Task PopulateRightAsync()
    {
        var t = Selected;
        if (t == null) return;

        InfoNumber.Text = t.Number;
        InfoName.Text = t.Name;
        InfoCityArea.Text = t.CityArea;
        // A category index of 0 means "no category", so list positions are shifted by one.
        // FindIndex gives -1 for an unknown name, which also becomes 0. For example, with
        // categories ["A", "B"] and a stored "b", the match is case-insensitive at index 1, so idx
        // is 2.
        int idx = string.IsNullOrWhiteSpace(t.Category)
            ? 0 : _categories.FindIndex(c => string.Equals(c, t.Category, StringComparison.OrdinalIgnoreCase)) + 1;
        // If idx falls outside _infoCatItems, it falls back to 0, the no-category entry, instead
        // of indexing past the list.
        _infoCatIndex = idx > 0 && idx < _infoCatItems.Count ? idx : 0;
        InfoCategoryButton.Text = _infoCatItems[_infoCatIndex];

        // The items start at InPerson (enum value 1); the stored enum value is clamped into the item list. An out-of-range value from storage
        // shows the nearest end item and never throws.
        _assignTypeIndex = Math.Clamp((int)t.AssignmentType - 1, 0, _assignTypeItems.Count - 1);
        InfoAssignTypeButton.Text = _assignTypeItems[_assignTypeIndex];

        InfoLink1.Text = t.Link1;
        InfoLink2.Text = t.Link2;
        InfoNotes.Text = t.Notes;
        InfoDoNotCalls.Text = t.DoNotCalls;
        InfoPublisherNotes.Text = t.PublisherNotes;

        // Visibility is clamped the same way as the assignment type.
        _visibilityIndex = Math.Clamp((int)t.Visibility, 0, _visibilityItems.Count - 1);
        // _suppressPanel stays true while the picker and the checkout controls are set from code.
        // It is cleared before the status text is written.
        _suppressPanel = true;
        VisibilityPicker.SelectedIndex = _visibilityIndex;

        var mine = _assignments.Where(x => x.TerritoryId == t.Id).ToList();
        // The open checkout is one with no return date. If several are open, the one with the
        // latest DateOut decides the status.
        var open = mine.Where(x => !x.DateReturned.HasValue).OrderByDescending(x => x.DateOut).FirstOrDefault();
        bool isOut = open != null;
        CheckoutPanel.IsVisible = !isOut;
        ReturnPanel.IsVisible = isOut;

        // Both date choices reset to today and the person choice is cleared on every refresh.
        // Picks are not carried over between territories or after a save.
        _outDate = DateOnly.FromDateTime(DateTime.Today);
        OutDateButton.Text = FormatDate(_outDate);
        _returnDate = DateOnly.FromDateTime(DateTime.Today);
        ReturnDateButton.Text = FormatDate(_returnDate);
        _assignPersonId = null;
        AssignPersonPicker.SelectedIndex = -1;

        _suppressPanel = false;
        AssignStatus.Text = isOut
            ? $"Kiadva: {_personName.GetValueOrDefault(open!.PersonId, "?")} ({open.DateOut:yyyy. MM. dd.})"
            : "Elérhető";
        AssignStatus.TextColor = isOut ? OutColor : AvailableColor;

        RenderHistory(mine);

        await LoadAddressesAsync(t.Id);
        await LoadImageAsync(t.Id);
    }

    private void RenderHistory(List<TerritoryAssignment> mine)
    {
        HistoryContainer.Children.Clear();
        var list = mine.OrderByDescending(a => a.DateOut).ToList();
        if (list.Count == 0)
        {
            HistoryContainer.Children.Add(new Label { Text = "Nincs korábbi kiadás.", FontSize = FontScale.Get(12), FontAttributes = FontAttributes.Italic, TextColor = Colors.Gray });
            return;
        }

        // Egységes rács a fejléccel: Hírnök | Kiadva | Visszahozva | törlés.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(38)
            },
            ColumnSpacing = 0,
            RowSpacing = 0
        };
        // The loop uses <= to add one row more than the history count, because row 0 holds the
        // header.
        for (int i = 0; i <= list.Count; i++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        void Cell(int row, int col, string text, Color fg, Color bg, bool bold)
        {
            var cell = new Label
            {
                Text = text,
                TextColor = fg,
                BackgroundColor = bg,
                FontSize = FontScale.Get(12),
                FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
                Padding = new Thickness(8, 6),
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(cell, row); Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        var headBg = Color.FromArgb("#2E6E8E");
        var rowGray = Color.FromArgb("#F4F7FA");

        Cell(0, 0, "Hírnök", Colors.White, headBg, bold: true);
        Cell(0, 1, "Kiadva", Colors.White, headBg, bold: true);
        Cell(0, 2, "Visszahozva", Colors.White, headBg, bold: true);
        Cell(0, 3, "", Colors.White, headBg, bold: false);

        // Data rows start at 1, so the first entry gets the gray background and rows alternate
        // from there.
        int r = 1;
        foreach (var a in list)
        {
            var bg = (r % 2 == 1) ? rowGray : Colors.White;
            Color textCol = Color.FromArgb("#222");
            Cell(r, 0, _personName.GetValueOrDefault(a.PersonId, "?"), textCol, bg, bold: false);
            Cell(r, 1, a.DateOut.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture), textCol, bg, bold: false);
            Cell(r, 2, a.DateReturned?.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) ?? "", textCol, bg, bold: false);
            // This empty cell paints the row background behind the delete button in column 3.
            Cell(r, 3, "", Colors.Transparent, bg, bold: false);

            // Sor vége: törlés gomb (a 3. oszlopban).
            var del = new Button
            {
                Text = "−", FontSize = FontScale.Get(20), FontAttributes = FontAttributes.Bold,
                Padding = 0, WidthRequest = 30, HeightRequest = 26, CornerRadius = 5,
                BackgroundColor = Color.FromArgb("#C62828"), TextColor = Colors.White,
                VerticalOptions = LayoutOptions.Center
            };
            // foreach gives each pass its own a, so each button deletes the entry of its own row.
            del.Clicked += (_, __) => OnDeleteAssignment(a);
            Grid.SetRow(del, r); Grid.SetColumn(del, 3);
            grid.Children.Add(del);
            r++;
        }

        HistoryContainer.Children.Add(grid);
    }

    private async void OnDeleteAssignment(TerritoryAssignment a)
    {
        var name = _personName.GetValueOrDefault(a.PersonId, "?");
        var range = a.DateReturned.HasValue
            ? $"{a.DateOut:yyyy.MM.dd} – {a.DateReturned:yyyy.MM.dd}"
            : $"{a.DateOut:yyyy.MM.dd} – kint";
        if (!await DisplayAlert("Kiutalás törlése", "Biztosan törlöd ezt a kiutalást?\n\n" + name + ": " + range, "Törlés", "Mégse"))
            return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.DeleteTerritoryAssignmentAsync(a.Id);
            // After a delete, all assignments are reloaded before the panel is rebuilt.
            // PopulateRightAsync reads _assignments, and LoadSubAsync refreshes the holder columns
            // in the left list.
            var fresh = await repo.GetAllTerritoryAssignmentsAsync();
            _assignments = fresh.ToList();
            await PopulateRightAsync();
            await LoadSubAsync();
        }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    // ── Jobb panel füle select ─
    private void OnRTab1(object? s, EventArgs e) => ShowRightTab(1);
    private void OnRTab2(object? s, EventArgs e) => ShowRightTab(2);
    private void OnRTab3(object? s, EventArgs e) => ShowRightTab(3);
    private void OnRTab4(object? s, EventArgs e) => ShowRightTab(4);

    private void ShowRightTab(int tab)
    {
        _activeRightTab = tab;
        if (Selected is null) { HideAllRightPanels(); return; }
        RPanelInfo.IsVisible = tab == 1;
        RPanelAssign.IsVisible = tab == 2;
        RPanelAddresses.IsVisible = tab == 3;
        RPanelImage.IsVisible = tab == 4;
    }

    private void HideAllRightPanels()
    {
        // All four right panels are hidden at once. ShowRightTab is what makes one of them visible
        // again.
        RPanelInfo.IsVisible = RPanelAssign.IsVisible = RPanelAddresses.IsVisible = RPanelImage.IsVisible = false;
    }

    // ── Panel 1: alapinfó mentés / törlés ────────────────────────────────────
    private async void OnSaveInfo(object? s, EventArgs e)
    {
        var t = Selected; if (t == null) return;
        // The number is required. The other text fields are saved through NullIf.
        if (string.IsNullOrWhiteSpace(InfoNumber.Text))
        {
            await DisplayAlert("Hiányzó szám", "Adj meg egy számot.", "OK");
            return;
        }

        t.Number = InfoNumber.Text.Trim();
        t.Name = NullIf(InfoName.Text);
        t.CityArea = NullIf(InfoCityArea.Text);
        // This reverses the +1 shift used when loading. Index 0, or an index past the category
        // list, stores null.
        t.Category = _infoCatIndex > 0 && _infoCatIndex - 1 < _categories.Count
            ? _categories[_infoCatIndex - 1] : null;
        t.AssignmentType = (TerritoryAssignmentType)(Math.Max(0, _assignTypeIndex) + 1);
        t.Link1 = NullIf(InfoLink1.Text);
        t.Link2 = NullIf(InfoLink2.Text);
        t.Notes = NullIf(InfoNotes.Text);
        t.DoNotCalls = NullIf(InfoDoNotCalls.Text);
        t.PublisherNotes = NullIf(InfoPublisherNotes.Text);
        t.UpdatedAt = DateTimeOffset.UtcNow;

        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAsync(t);
        await LoadSubAsync(); // a bal lista szam/teru/allapot oszlopaihoz
        // The list is rebuilt by LoadSubAsync, so the row object is looked up again by id to
        // restore the selection.
        ReselectAndShow(t.Id);
        await DisplayAlert("Mentve", "A terület adatai elmentve.", "OK");
    }

    private async void OnDeleteTerritory(object? s, EventArgs e)
    {
        var t = Selected; if (t == null) return;
        if (!await DisplayAlert("Törlés", "Biztosan törlöd a(z) " + t.Number + ". területet?", "Törlés", "Mégse")) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeleteTerritoryAsync(t.Id);
        // The selection is cleared before reloading, so the removed territory is not looked up as
        // Selected again.
        _selectedId = null;
        await LoadSubAsync();
        HideAllRightPanels();
        NoSelectionLabel.IsVisible = true;
    }

    private void ReselectAndShow(Guid id)
    {
        _selectedId = id;
        var row = _rows.FirstOrDefault(x => x.TerritoryId == id);
        if (row != null) TerritoryList.SelectedItem = row;
    }

    // ── Címek ────────────────────────────────────────────────────────────────
    private async Task LoadAddressesAsync(Guid territoryId)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var all = await repo.GetAllTerritoryAddressesAsync();
        var mine = all.Where(a => a.TerritoryId == territoryId)
                      .OrderBy(a => a.OrderIndex).ThenBy(a => a.Address).ToList();
        _addressRows.Clear();
        foreach (var a in mine)
            _addressRows.Add(new TerritoryAddressRow
            {
                AddressId = a.Id,
                Address = a.Address,
                StatusText = StatusText(a.Status),
                StatusColor = StatusColor(a.Status)
            });
    }

    private static string StatusText(TerritoryAddressStatus s) => s switch
    {
        TerritoryAddressStatus.Done => "Kész",
        TerritoryAddressStatus.DoNotCall => "Ne keresd",
        _ => "Elérhető"
    };

    private static Color StatusColor(TerritoryAddressStatus s) => s switch
    {
        TerritoryAddressStatus.Done => Color.FromArgb("#2E8B57"),
        TerritoryAddressStatus.DoNotCall => Color.FromArgb("#C0392B"),
        _ => Color.FromArgb("#777")
    };

    private async void OnAddAddress(object? s, EventArgs e)
    {
        var t = Selected; if (t == null) return;
        var addr = await DisplayPromptAsync("Új cím", "Add meg a címet:", "Hozzáadás", "Mégse",
            placeholder: "Utca, házszám");
        // An empty or canceled prompt adds nothing.
        if (string.IsNullOrWhiteSpace(addr)) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAddressAsync(new TerritoryAddress
        {
            Id = Guid.NewGuid(),
            TerritoryId = t.Id,
            Address = addr.Trim(),
            Status = TerritoryAddressStatus.Available,
            OrderIndex = _addressRows.Count,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty
        });
        await LoadAddressesAsync(t.Id);
    }

    private async void OnAddressTapped(object? s, TappedEventArgs e)
    {
        // Only taps whose parameter is an address Guid are handled.
        if (e.Parameter is not Guid addrId) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var all = await repo.GetAllTerritoryAddressesAsync();
        // The address is fetched fresh from storage. If it no longer exists, nothing happens.
        var addr = all.FirstOrDefault(x => x.Id == addrId);
        if (addr == null) return;

        var action = await DisplayActionSheet(addr.Address, "Mégse", "🗑 Törlés",
            "Állapot: Elérhető", "Állapot: Kész", "Állapot: Ne keresd", "✏ Cím szerkesztése");
        switch (action)
        {
            case "🗑 Törlés":
                await repo.DeleteTerritoryAddressAsync(addr.Id);
                break;
            case "Állapot: Elérhető":
                addr.Status = TerritoryAddressStatus.Available; addr.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAddressAsync(addr); break;
            case "Állapot: Kész":
                addr.Status = TerritoryAddressStatus.Done; addr.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAddressAsync(addr); break;
            case "Állapot: Ne keresd":
                addr.Status = TerritoryAddressStatus.DoNotCall; addr.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveTerritoryAddressAsync(addr); break;
            case "✏ Cím szerkesztése":
                var newAddr = await DisplayPromptAsync("Cím szerkesztése", "Módosítsd a címet:", "Mentés", "Mégse",
                    initialValue: addr.Address);
                // Blank input leaves the address unchanged, but the list is still reloaded below.
                if (!string.IsNullOrWhiteSpace(newAddr))
                {
                    addr.Address = newAddr.Trim();
                    addr.UpdatedAt = DateTimeOffset.UtcNow;
                    await repo.SaveTerritoryAddressAsync(addr);
                }
                break;
            // Cancel or a dismissed sheet returns without saving or reloading.
            default:
                return;
        }
        // The reload uses the current _selectedId, which may have changed while the sheet was
        // open. If nothing is selected, no reload happens.
        if (_selectedId is { } id) await LoadAddressesAsync(id);
    }

    // ── Panel 2: kiadás ──────────────────────────────────────────────────────
    private async void OnCheckOut(object? s, EventArgs e)
    {
        var t = Selected; if (t == null) return;
        // Checkout needs a chosen person. The dates always have a value because they default to
        // today.
        if (_assignPersonId is not { } personId)
        {
            await DisplayAlert("Hiányzó testvér", "Válassz egy testvért.", "OK");
            return;
        }
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveTerritoryAssignmentAsync(new TerritoryAssignment
        {
            Id = Guid.NewGuid(),
            TerritoryId = t.Id,
            PersonId = personId,
            DateOut = _outDate,
            DateReturned = null,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty
        });
        // The list is reloaded before reselecting, so the new checkout is reflected in both the
        // left list and the right panel.
        await LoadSubAsync();
        ReselectAndShow(t.Id);
        PushSoon();
    }

    private async void OnPickOutDate(object sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_outDate, "Kiadás dátuma").ShowAsync(Navigation);
        if (picked is not { } d) return;
        _outDate = d;
        OutDateButton.Text = FormatDate(d);
    }

    private async void OnPickReturnDate(object sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_returnDate, "Visszahozás dátuma").ShowAsync(Navigation);
        if (picked is not { } d) return;
        _returnDate = d;
        ReturnDateButton.Text = FormatDate(d);
    }

    private static string FormatDate(DateOnly d) => d.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture);

    // ── Területlista oszlopszélesség átméretezés ─────────────────────────────
    private TerritoryColumnWidths Cols => (TerritoryColumnWidths)FindStaticResource("TerrCols");

    private void OnResizeNum(object? s, PanUpdatedEventArgs e) => ResizeColumn(e, Cols.Num, w => Cols.Num = w);
    private void OnResizeCity(object? s, PanUpdatedEventArgs e) => ResizeColumn(e, Cols.City, w => Cols.City = w);
    private void OnResizeHolder(object? s, PanUpdatedEventArgs e) => ResizeColumn(e, Cols.Holder, w => Cols.Holder = w);
    private void OnResizeOut(object? s, PanUpdatedEventArgs e) => ResizeColumn(e, Cols.Out, w => Cols.Out = w);

    private void ResizeColumn(PanUpdatedEventArgs e, GridLength atStart, Action<GridLength> set)
    {
        // The width at gesture start is recorded, because TotalX is measured from the start of the
        // drag, not from the last update.
        if (e.StatusType == GestureStatus.Started) { _resizeStartWidth = atStart.Value; return; }
        // The new width is the start width plus the total drag, with a floor of 50. For example, a
        // start of 120 with a drag of -90 gives 50, not 30.
        if (e.StatusType == GestureStatus.Running) { set(new GridLength(Math.Max(50, _resizeStartWidth + e.TotalX))); return; }
        // Widths are saved only when the gesture ends or is canceled, not on every move.
        if (e.StatusType == GestureStatus.Completed || e.StatusType == GestureStatus.Canceled)
            SaveColumnWidths();
    }
}
