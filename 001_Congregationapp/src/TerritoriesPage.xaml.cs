using Congregation.App.Controls;
using Congregation.App.Data;
using Congregation.App.Assignments;
using Congregation.App.Shell;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core;
using Microsoft.Extensions.DependencyInjection;
using Territory = Congregation.Core.Territory;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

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
    private enum SortCol { Number, Name }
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
    private int _assignTypeIndex;  // 0 = Otthoni, 1 = Üzleti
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
}
