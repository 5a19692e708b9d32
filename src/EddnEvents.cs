/*
 * Turns journal events into upload messages for the EDDN schemas, and loads the companion JSON
 * files that some journal events refer to. Map chooses a schema by event kind and builds the
 * message. Station events (Market, Outfitting, Shipyard) are rebuilt field by field; other events
 * are copied and given system data from the context. The result is pruned by Clean and checked by
 * Valid, both against schemas embedded in the assembly and loaded once. JournalCompanionFiles is
 * meant to run before Map, so that events whose arrays live in a separate file arrive complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
internal static class EddnEvents {
 /// <summary>
 /// One serializer is shared for schema loading and for the JSON text comparisons in Valid. Its
 /// length limit matches the companion file size cap below.
 /// </summary>
 static readonly JavaScriptSerializer J=new JavaScriptSerializer{MaxJsonLength=8388608};
 /// <summary>
 /// Events in this list share the single journal/1 schema.
 /// </summary>
 static readonly string[] Generic=new[]{"Location","FSDJump","Docked","Scan","SAASignalsFound","CarrierJump"};
 /// <summary>
 /// Each event here maps to its own schema, named by the lowercased event name, for example
 /// "CodexEntry" becomes "codexentry/1". FCMaterials is the one exception and is mapped in Map.
 /// </summary>
 static readonly string[] Extra=new[]{"ApproachSettlement","CodexEntry","DockingDenied","DockingGranted","FCMaterials","FSSAllBodiesFound","FSSBodySignals","FSSDiscoveryScan","FSSSignalDiscovered","NavBeaconScan","NavRoute","ScanBaryCentre"};
 /// <summary>
 /// Keys removed at every nesting depth by Clean, whatever the schema says.
 /// </summary>
 static readonly HashSet<string> Private=new HashSet<string>{"Commander","FID","ShipID","ShipName","ShipIdent","APIkey","apiKey","Message","MyReputation","HappiestSystem","HomeSystem","SquadronFaction"};
 static Dictionary<string, object> schemas;
 static Dictionary<string, object> O(object v){return DirectSyncWorker.Obj(v);} static object V(Dictionary<string, object> d, string k){return DirectSyncWorker.Val(d,k);} static string S(Dictionary<string, object> d, string k){return DirectSyncWorker.Str(d,k);} static IEnumerable<object> A(object v){return DirectSyncWorker.Items(v);}
 internal static bool Supports(string kind){return Generic.Contains(kind)||Extra.Contains(kind)||new[]{"Market","Outfitting","Shipyard"}.Contains(kind);}
 /// <summary>
 /// Parses the embedded resource on first use and caches it in the static field. A missing resource
 /// throws instead of returning null. There is no locking, so concurrent first calls may each parse
 /// the resource.
 /// </summary>
 static Dictionary<string, object> Schemas(){ if(schemas!=null) return schemas; using(var s=typeof(EddnEvents).Assembly.GetManifestResourceStream("FieldAtlas.EddnSchemas")){if(s==null)throw new IOException("EDDN schemas unavailable"); using(var r=new StreamReader(s)) schemas=J.Deserialize<Dictionary<string, object>>(r.ReadToEnd());} return schemas; }
 /// <summary>
 /// A schema counts as disallowed when its $ref ends in "/disallowed". Both Clean and Valid use
 /// this to reject a field.
 /// </summary>
 static bool Disallowed(Dictionary<string, object> schema){return S(schema,"$ref").EndsWith("/disallowed");}
 /// <summary>
 /// Walks the value alongside its schema. For each map key it drops private names, "_Localised"
 /// variants, and keys whose property or any matching patternProperties schema is disallowed. When
 /// additionalProperties is false, undeclared keys are dropped as well. Kept values are cleaned
 /// recursively with their property schema, and array elements use the "items" schema. Scalars pass
 /// through unchanged.
 /// </summary>
 static object Clean(object value, Dictionary<string, object> schema){ var map=value as Dictionary<string, object>; if(map!=null){ var clean=new Dictionary<string, object>();var props=O(V(schema,"properties"));var patterns=O(V(schema,"patternProperties"));foreach(KeyValuePair<string, object> item in map){var child=O(V(props,item.Key));if(Private.Contains(item.Key)||item.Key.EndsWith("_Localised")||Disallowed(child)||patterns.Any(x=>Regex.IsMatch(item.Key,x.Key)&&Disallowed(O(x.Value))))continue;if(Equals(V(schema,"additionalProperties"),false)&&!props.ContainsKey(item.Key))continue;clean[item.Key]=Clean(item.Value,child);}return clean;} if(value is IEnumerable&&!(value is string))return A(value).Select(x=>Clean(x,O(V(schema,"items")))).ToArray(); return value;}
 /// <summary>
 /// A small JSON Schema subset: not, enum (compared as serialized JSON), type, minLength, pattern,
 /// date-time, minimum/maximum, required, properties, minItems/maxItems, uniqueItems and items. For
 /// example, 3.5 fails "integer" because 3.5 % 1 is 0.5. Keys absent from "properties" are not
 /// checked here, since Clean has already filtered them.
 /// </summary>
 static bool Valid(object v, Dictionary<string, object> s){ if(Disallowed(s)||s.ContainsKey("not")&&Valid(v,O(s["not"]))||s.ContainsKey("enum")&&!A(s["enum"]).Any(x=>J.Serialize(x)==J.Serialize(v)))return false; string type=S(s,"type");bool num=v is int||v is long||v is decimal||v is double||v is float;if(type=="object"&&!(v is Dictionary<string, object>)||type=="string"&&!(v is string)||type=="boolean"&&!(v is bool)||type=="array"&&(!(v is IEnumerable)||v is string||v is Dictionary<string, object>)||type=="number"&&!num||type=="integer"&&(!num||DirectSyncWorker.Num(v)%1!=0))return false; var str=v as string;if(str!=null){if(s.ContainsKey("minLength")&&str.Length<DirectSyncWorker.Num(s["minLength"]))return false;if(s.ContainsKey("pattern")&&!Regex.IsMatch(str,S(s,"pattern")))return false;if(S(s,"format")=="date-time"&&DirectSyncWorker.Parse(str)==DateTime.MinValue)return false;}if(num){if(s.ContainsKey("minimum")&&DirectSyncWorker.Num(v)<DirectSyncWorker.Num(s["minimum"])||s.ContainsKey("maximum")&&DirectSyncWorker.Num(v)>DirectSyncWorker.Num(s["maximum"]))return false;}var map=v as Dictionary<string, object>;if(map!=null){if(A(V(s,"required")).Any(k=>!map.ContainsKey(Convert.ToString(k))))return false;var props=O(V(s,"properties"));foreach(var item in map)if(props.ContainsKey(item.Key)&&!Valid(item.Value,O(props[item.Key])))return false;return true;}if(v is IEnumerable&&!(v is string)){var items=A(v).ToArray();if(s.ContainsKey("minItems")&&items.Length<DirectSyncWorker.Num(s["minItems"])||s.ContainsKey("maxItems")&&items.Length>DirectSyncWorker.Num(s["maxItems"]))return false;if(Equals(V(s,"uniqueItems"),true)&&items.Select(J.Serialize).Distinct().Count()!=items.Length)return false;return !items.Any(x=>!Valid(x,O(V(s,"items"))));}return true;}
 /// <summary>
 /// Returns null when the kind is unsupported or when its category (station or exploration) is
 /// switched off. The schema is chosen by kind: Location gives "journal/1", Market gives
 /// "commodity/3", and NavRoute gives "navroute/1".
 /// </summary>
 internal static Dictionary<string, object> Map(Dictionary<string, object> source, DirectSyncWorker.Context c, bool station, bool exploration, bool testing=false){string kind=S(source,"event");if(!Supports(kind))return null;bool isStation=new[]{"Market","Outfitting","Shipyard"}.Contains(kind);if(isStation?!station:!exploration)return null;string schema=isStation?(kind=="Market"?"commodity/3":kind=="Outfitting"?"outfitting/3":"shipyard/2"):Generic.Contains(kind)?"journal/1":kind=="FCMaterials"?"fcmaterials_journal/1":kind.ToLowerInvariant()+"/1";var message=new Dictionary<string, object>(source);
 // Station messages start from scratch, so no source field reaches them unless it is listed here.
 if(isStation){message=new Dictionary<string, object>{{"timestamp",V(source,"timestamp")},{"systemName",V(source,"StarSystem")},{"stationName",V(source,"StationName")},{"marketId",V(source,"MarketID")}};
  // Drops nonmarketable items, drones, and items whose legality value is set. Names are stripped
  // of "$" and "_name;", so "$gold_name;" becomes "gold". Price and stock fields are renamed to
  // camelCase only when present.
  if(kind=="Market")message["commodities"]=A(V(source,"Items")).Select(O).Where(x=>!string.Equals(S(x,"Category"),"$MARKET_category_nonmarketable;",StringComparison.OrdinalIgnoreCase)&&S(x,"Name")!="$drones_name;"&&S(x,"legality")=="").Select(x=>{var o=new Dictionary<string, object>{{"name",S(x,"Name").Replace("$","").Replace("_name;","")}};foreach(var pair in new[]{"BuyPrice:buyPrice","SellPrice:sellPrice","Stock:stock","StockBracket:stockBracket","Demand:demand","DemandBracket:demandBracket","MeanPrice:meanPrice"}){var parts=pair.Split(':');if(x.ContainsKey(parts[0]))o[parts[1]]=x[parts[0]];}return o;}).ToArray();
  // Keeps items whose sku is blank or the planetary landings sku, whose names look like
  // hardpoints, internals or armour, and that are not the planet approach suite. A missing
  // BuyMercCoinsPrice becomes 0.
  if(kind=="Outfitting")message["modules"]=A(V(source,"Items")).Select(O).Where(x=>(S(x,"sku")==""||S(x,"sku")=="ELITE_HORIZONS_V_PLANETARY_LANDINGS")&&Regex.IsMatch(S(x,"Name"),"(^hpt_|^int_|_armour_)",RegexOptions.IgnoreCase)&&!S(x,"Name").Equals("Int_PlanetApproachSuite",StringComparison.OrdinalIgnoreCase)).Select(x=>new Dictionary<string, object>{{"id",V(x,"id")},{"Name",V(x,"Name")},{"BuyPrice",V(x,"BuyPrice")},{"BuyMercCoinsPrice",V(x,"BuyMercCoinsPrice")??0}}).ToArray();
  // Ship types are deduplicated, so two PriceList entries with the same ShipType give a single
  // entry.
  if(kind=="Shipyard"){message["ships"]=A(V(source,"PriceList")).Select(O).Select(x=>V(x,"ShipType")).Distinct().ToArray();if(source.ContainsKey("AllowCobraMkIV"))message["allowCobraMkIV"]=source["AllowCobraMkIV"];}
 }else{
  // Context system data may be borrowed only when the event names no SystemAddress, or names the
  // same one the context holds.
  bool sameSystem=!message.ContainsKey("SystemAddress")||S(message,"SystemAddress")==Convert.ToString(c.systemAddress);
  if(!message.ContainsKey("SystemAddress")&&c.systemAddress!=null)message["SystemAddress"]=c.systemAddress;
  var props=O(V(O(V(Schemas(),schema)),"properties"));var messageProps=O(V(O(V(props,"message")),"properties"));
  // When the schema expects a system-name field the event lacks, it is filled from the context. If
  // the event is for another system or the context has no name, the whole event is dropped.
  foreach(string key in new[]{"StarSystem","System","SystemName"}) if(messageProps.ContainsKey(key)&&!message.ContainsKey(key)){if(!sameSystem||String.IsNullOrEmpty(c.system))return null;message[key]=c.system;}
  // StarPos follows the same rule: it is borrowed only when the system matches and coordinates are
  // known.
  if(messageProps.ContainsKey("StarPos")&&!message.ContainsKey("StarPos")){if(!sameSystem||c.coordinates==null)return null;message["StarPos"]=c.coordinates;}
  // The single signal is wrapped as a one-element "signals" array, keeping all source fields
  // except "event". The per-signal keys are then removed from the top level.
  if(kind=="FSSSignalDiscovered"){var info=new Dictionary<string, object>(source);info.Remove("event");message["signals"]=new[]{info};foreach(string key in new[]{"SignalName","SignalType","IsStation","USSType","SpawningState","SpawningFaction","TimeRemaining"})message.Remove(key);}
 }
 // The flags are added before cleaning, so they survive only if the schema allows them.
 message["horizons"]=c.horizons;message["odyssey"]=c.odyssey;var schemaDef=O(V(Schemas(),schema));var messageSchema=O(V(O(V(schemaDef,"properties")),"message"));var cleaned=O(Clean(message,messageSchema));
 // Any schema failure discards the event instead of sending a partial message.
 if(!Valid(cleaned,messageSchema))return null;
 // The testing flag appends "/test" to the schema reference.
 return new Dictionary<string, object>{{"$schemaRef","https://eddn.edcd.io/schemas/"+schema+(testing?"/test":"")},{"header",new Dictionary<string, object>{{"uploaderID",c.commander},{"softwareName","Field Atlas"},{"softwareVersion","S-1.0.0"},{"gameversion",c.gameVersion},{"gamebuild",c.gameBuild}}},{"message",cleaned}};
}
}
internal static class JournalCompanionFiles {
 /// <summary>
 /// Maps each event kind to the array key that its companion file carries.
 /// </summary>
 static readonly Dictionary<string, string> Arrays=new Dictionary<string, string>{{"Market","Items"},{"Outfitting","Items"},{"Shipyard","PriceList"},{"Cargo","Inventory"},{"ShipLocker","Items"},{"Backpack","Items"},{"FCMaterials","Items"},{"NavRoute","Route"}};
 internal static Dictionary<string, object> Read(string folder, Dictionary<string, object> marker){
  // Events of other kinds, or events that already contain their array, come back as the same
  // marker object. Otherwise the file is "<kind>.json" in the given folder.
  string kind=DirectSyncWorker.Str(marker,"event");string key;if(!Arrays.TryGetValue(kind,out key)||marker.ContainsKey(key))return marker;string path=Path.Combine(folder,kind+".json");Dictionary<string, object> companion;
  // Shared read, write and delete access lets the file be opened while it is being rewritten.
  // Files over the size cap throw before they are read.
  using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){if(stream.Length>8388608)throw new IOException("Companion file too large");using(var r=new StreamReader(stream))companion=new JavaScriptSerializer{MaxJsonLength=8388608}.Deserialize<Dictionary<string, object>>(r.ReadToEnd());}
  // The snapshot must have the array, the same event kind and exactly the same timestamp string.
  // Otherwise a stale or half-written file would be paired with the wrong event.
  if(companion==null||!companion.ContainsKey(key)||DirectSyncWorker.Str(companion,"event")!=kind||DirectSyncWorker.Str(companion,"timestamp")!=DirectSyncWorker.Str(marker,"timestamp"))throw new IOException("Companion snapshot does not match journal");
  // Identity fields are compared only when the marker has them, as strings.
  foreach(string id in new[]{"MarketID","StarSystem","StationName","Vessel"})if(marker.ContainsKey(id)&&DirectSyncWorker.Str(marker,id)!=DirectSyncWorker.Str(companion,id))throw new IOException("Companion identity mismatch");
  return companion;
 }
 /// <summary>
 /// True for mapped kinds that lack their array, which are the cases where Read would open a file.
 /// </summary>
 internal static bool Required(Dictionary<string, object> e){string key;return Arrays.TryGetValue(DirectSyncWorker.Str(e,"event"),out key)&&!e.ContainsKey(key);}
}
