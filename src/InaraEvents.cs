/*
 * Turns one parsed game event into a list of outgoing events, each wrapped as eventName,
 * eventTimestamp and eventData. Map handles commander, rank, ship and travel events, then passes
 * the same event, context and add callback to Extended and Inventory, so output keeps that order.
 * Missions, combat, powerplay, suits and a running credit balance are handled in Extended;
 * Inventory handles materials, cargo and ship-locker stock. The credit balance, material buckets
 * and cargo map live on the shared context and carry over between calls, so events must be fed in
 * game order. Later events adjust what earlier ones loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
internal static class InaraEvents
{
    static object V(Dictionary<string,object> e,string key){return DirectSyncWorker.Val(e,key);}
    static string S(Dictionary<string,object> e,string key){return DirectSyncWorker.Str(e,key);}
    /// <summary>
    /// Builds a dictionary from alternating key and value arguments and drops every pair whose
    /// value is null, so missing source data never appears as a key. The argument count must be
    /// even, because the value is read at i+1.
    /// </summary>
    static Dictionary<string,object> D(params object[] pairs)
    {
        var d=new Dictionary<string,object>();
        for(int i=0;i<pairs.Length;i+=2) if(pairs[i+1]!=null) d[(string)pairs[i]]=pairs[i+1];
        return d;
    }
    /// <summary>
    /// Reads a list-like value and converts each element to a dictionary, so the mapping code can
    /// walk arrays of objects with one call.
    /// </summary>
    static IEnumerable<Dictionary<string,object>> Rows(object value){return DirectSyncWorker.Items(value).Select(DirectSyncWorker.Obj);}
    /// <summary>
    /// Pairs are source key then target key. Only keys present in the source are copied, and a
    /// later pair with the same target overwrites an earlier one: with both ShipName and
    /// UserShipName present, shipName ends up holding UserShipName.
    /// </summary>
    static void Copy(Dictionary<string,object> to,Dictionary<string,object> from,params string[] pairs)
    {
        for(int i=0;i<pairs.Length;i+=2) if(from.ContainsKey(pairs[i])) to[pairs[i+1]]=from[pairs[i]];
    }
    /// <summary>
    /// Empty names and the three listed vehicle types are excluded, so ship and travel output only
    /// ever refers to a real current ship.
    /// </summary>
    static bool Ship(string ship){return !string.IsNullOrEmpty(ship)&&ship!="testbuggy"&&ship!="fighter"&&ship!="taxi";}
    /// <summary>
    /// Returns events in emission order; an input event that matches nothing yields an empty list.
    /// </summary>
    internal static List<Dictionary<string,object>> Map(Dictionary<string,object> e, DirectSyncWorker.Context c)
    {
        var result=new List<Dictionary<string,object>>();
        string name=S(e,"event"),timestamp=S(e,"timestamp");
        // Every outgoing event reuses the input's timestamp; a null data value is dropped by D, so
        // eventData is then absent.
        Action<string,object> add=delegate(string evt,object data)
        {
            result.Add(D("eventName",evt,"eventTimestamp",timestamp,"eventData",data));
        };
        // The loan is left out of the data when it is null.
        if(name=="LoadGame"&&e.ContainsKey("Credits")) add("setCommanderCredits", D("commanderCredits",V(e,"Credits"),"commanderLoan",V(e,"Loan")));
        if(name=="Statistics"){var s=new Dictionary<string,object>(e);s.Remove("event");s.Remove("timestamp");add("setCommanderGameStatistics", s);}
        // The Any check keeps events without any rank key, such as a Progress event that lacks
        // them, from producing output.
        if((name=="Rank"||name=="Promotion"||name=="Progress")&&new[]{"Combat","Trade","Explore","CQC","Soldier","Exobiologist","Federation","Empire"}.Any(e.ContainsKey))
        {
            var ranks=new List<object>();
            // Progress values are percentages turned into fractions, so 45 becomes 0.45. Rank and
            // Promotion send the raw rank value instead.
            foreach(var k in new[]{"Combat","Trade","Explore","CQC","Soldier","Exobiologist","Federation","Empire"})if(e.ContainsKey(k))ranks.Add(name=="Progress"?D("rankName",k.ToLowerInvariant(),"rankProgress",DirectSyncWorker.Num(e[k])/100):D("rankName",k.ToLowerInvariant(),"rankValue",e[k]));
            if(ranks.Count>0)add("setCommanderRankPilot", ranks);
        }
        if(name=="EngineerProgress")
        {
            var engineers=new List<object>();
            // Newer events carry an Engineers array; when it is absent, the event itself is
            // treated as one engineer row.
            foreach(var row in e.ContainsKey("Engineers")?Rows(e["Engineers"]):new[]{e})
                if(S(row,"Engineer")!=""){var d=D("engineerName",S(row,"Engineer"));Copy(d,row,"Rank","rankValue");var stage=S(row,"Progress");if(new[]{"Invited","Acquainted","Unlocked","Barred"}.Contains(stage))d["rankStage"]=stage;if(d.Count>1)engineers.Add(d);}
            if(engineers.Count>0)add("setCommanderRankEngineer", engineers);
        }
        // Emits one event per major faction present, with reputation divided by 100 into a
        // fraction.
        if(name=="Reputation")
            foreach(var n in new[]{"Federation","Empire","Alliance","Independent"})
                if(e.ContainsKey(n))add("setCommanderReputationMajorFaction", D("majorfactionName",n.ToLowerInvariant(),"majorfactionReputation",DirectSyncWorker.Num(e[n])/100));
        if(name=="Loadout"||name=="SetUserShipName"||name=="LoadGame"||name=="ShipyardSwap"||name=="ShipyardNew")
        {
            // Ship identity comes from the context rather than from the event. A ship event
            // arriving before the context knows a real ship and id emits no ship data.
            if(Ship(c.ship)&&c.shipId!=null)
            {
                var ship=D("shipType",c.ship,"shipGameID",c.shipId,"isCurrentShip",true);
                // UserShipName and UserShipId come after ShipName and ShipIdent, so for
                // SetUserShipName events they win when both are present.
                Copy(ship,e,"ShipName","shipName","ShipIdent","shipIdent","UserShipName","shipName","UserShipId","shipIdent","HullValue","shipHullValue","ModulesValue","shipModulesValue","Rebuy","shipRebuyCost","MaxJumpRange","shipMaxJumpRange","CargoCapacity","shipCargoCapacity","Hot","isHot");
                add("setCommanderShip",ship);
                if(name=="Loadout"&&e.ContainsKey("Modules"))
                {
                    var modules=new List<object>();
                    foreach(var m in Rows(e["Modules"]))
                    {
                        var d=D();Copy(d,m,"Slot","slotName","Item","itemName","Value","itemValue","Health","itemHealth","On","isOn","Priority","itemPriority","AmmoInClip","itemAmmoClip","AmmoInHopper","itemAmmoHopper","Hot","isHot");
                        if(m.ContainsKey("Engineering"))
                        {
                            var eng=DirectSyncWorker.Obj(m["Engineering"]);var en=D();Copy(en,eng,"BlueprintName","blueprintName","Level","blueprintLevel","Quality","blueprintQuality","ExperimentalEffect","experimentalEffect");
                            // Each modifier row is renamed key by key and materialised with
                            // ToArray, so the payload holds a fixed array and not a lazy query.
                            if(eng.ContainsKey("Modifiers"))en["modifiers"]=Rows(eng["Modifiers"]).Select(delegate(Dictionary<string,object> x){var mod=D();Copy(mod,x,"Label","name","Value","value","OriginalValue","originalValue","LessIsGood","lessIsGood");return mod;}).ToArray();
                            d["engineering"]=en;
                        }
                        modules.Add(d);
                    }
                    add("setCommanderShipLoadout", D("shipType",c.ship,"shipGameID",c.shipId,"shipLoadout",modules));
                }
            }
            // The ship being swapped out is recorded at the current system and station from the
            // context.
            if(e.ContainsKey("StoreOldShip")&&e.ContainsKey("StoreShipID")) add("setCommanderShip", D("shipType",V(e,"StoreOldShip"),"shipGameID",V(e,"StoreShipID"),"starsystemName",c.system,"stationName",c.station));
        }
        // ShipyardSell names the sold ship with ShipType. Any other event carrying SellOldShip and
        // SellShipID, such as a trade-in, removes the old ship instead.
        if(name=="ShipyardSell"&&e.ContainsKey("SellShipID")) add("delCommanderShip", D("shipType",V(e,"ShipType"),"shipGameID",V(e,"SellShipID")));
        else if(e.ContainsKey("SellOldShip")&&e.ContainsKey("SellShipID")) add("delCommanderShip", D("shipType",V(e,"SellOldShip"),"shipGameID",V(e,"SellShipID")));
        // Ships here and remote ships are merged. A row without StarSystem is taken to be at the
        // current location, so the context's system and station fill it in.
        if(name=="StoredShips")foreach(var s in Rows(V(e,"ShipsHere")).Concat(Rows(V(e,"ShipsRemote"))))if(s.ContainsKey("ShipID")&&s.ContainsKey("ShipType")){var d=D("shipType",V(s,"ShipType"),"shipGameID",V(s,"ShipID"));Copy(d,s,"Name","shipName","StarSystem","starsystemName","ShipMarketID","marketID","Hot","isHot");if(!s.ContainsKey("StarSystem")){d["starsystemName"]=c.system;d["stationName"]=c.station;}add("setCommanderShip",d);}
        // Travel output needs a known current system. Touchdown is skipped only when
        // PlayerControlled is exactly boolean false, so a missing flag still counts as a player
        // landing.
        if((name=="Location"||name=="FSDJump"||name=="CarrierJump"||name=="Docked"||name=="Touchdown")&&c.system!=""&&!(name=="Touchdown"&&object.Equals(V(e,"PlayerControlled"),false)))
        {
            var d=D("starsystemName",c.system,"starsystemCoords",c.coordinates);
            // A station is attached only when the commander is at one: on Docked, on CarrierJump,
            // or on Location with Docked true.
            if(name=="Docked"||name=="CarrierJump"||(name=="Location"&&object.Equals(V(e,"Docked"),true))){d["stationName"]=c.station;if(c.marketId!=null)d["marketID"]=c.marketId;}
            if(name=="Touchdown"){Copy(d,e,"Body","starsystemBodyName");if(e.ContainsKey("Latitude")&&e.ContainsKey("Longitude"))d["starsystemBodyCoords"]=new object[]{V(e,"Latitude"),V(e,"Longitude")};}
            // Location reports position only. The other travel events also carry the current ship,
            // when the context has a real one, and the taxi flags.
            if(name!="Location"){if(Ship(c.ship)&&c.shipId!=null){d["shipType"]=c.ship;d["shipGameID"]=c.shipId;}Copy(d,e,"Taxi","isTaxiShuttle","Dropship","isTaxiDropship");}
            if(name=="FSDJump")Copy(d,e,"JumpDist","jumpDistance");
            // The output name is picked from the event name, and Location falls through to
            // setCommanderTravelLocation.
            add(name=="FSDJump"?"addCommanderTravelFSDJump":name=="Docked"?"addCommanderTravelDock":name=="Touchdown"?"addCommanderTravelLand":name=="CarrierJump"?"addCommanderTravelCarrierJump":"setCommanderTravelLocation",d);
        }
        Extended(e,c,add);
        Inventory(e,c,add);
        return result;
    }
    /// <summary>
    /// The spec is space-separated source:target pairs. A pair without exactly one colon is
    /// ignored, and a later pair with the same target overwrites an earlier one.
    /// </summary>
    static Dictionary<string,object> Fields(Dictionary<string,object> e,string fields)
    {
        var d=D();foreach(var p in fields.Split(' ')){var x=p.Split(':');if(x.Length==2&&e.ContainsKey(x[0]))d[x[1]]=e[x[0]];}return d;
    }
    /// <summary>
    /// Tracks credits in the context and emits mission, reputation, powerplay, community goal, suit
    /// and combat events.
    /// </summary>
    static void Extended(Dictionary<string,object> e,DirectSyncWorker.Context c,Action<string,object> add)
    {
        string name=S(e,"event");
        // LoadGame seeds the running balance; until then no credit deltas are applied.
        if(name=="LoadGame"&&e.ContainsKey("Credits"))c.credits=DirectSyncWorker.Num(e["Credits"]);
        var spend=new Dictionary<string,string>{{"MarketBuy","TotalCost"},{"BuyDrones","TotalCost"},{"ModuleBuy","BuyPrice"},{"ShipyardBuy","ShipPrice"},{"ShipyardTransfer","TransferPrice"},{"ModuleRetrieve","Cost"},{"ModuleStore","Cost"},{"ModuleTransfer","TransferCost"},{"RefuelAll","Cost"},{"RefuelPartial","Cost"},{"Repair","Cost"},{"RepairAll","Cost"},{"RestockVehicle","Cost"},{"BuyAmmo","Cost"},{"PayFines","Amount"},{"PayBounties","Amount"},{"PayLegacyFines","Amount"},{"BuyExplorationData","Cost"},{"BuyTradeData","Cost"},{"BuySuit","Price"},{"BuyWeapon","Price"},{"BuyMicroResources","Price"},{"BookTaxi","Cost"},{"BookDropship","Cost"},{"Resurrect","Cost"},{"PowerplayFastTrack","Cost"},{"SquadronStartup","Cost"}};
        var sell=new Dictionary<string,string>{{"MarketSell","TotalSale"},{"SellDrones","TotalSale"},{"ModuleSell","SellPrice"},{"ShipyardSell","ShipPrice"},{"MissionCompleted","Reward"},{"RedeemVoucher","Amount"},{"SellExplorationData","TotalEarnings"},{"MultiSellExplorationData","TotalEarnings"},{"SellOrganicData","TotalEarnings"},{"SellSuit","Price"},{"SellWeapon","Price"},{"SellMicroResources","Price"},{"CommunityGoalReward","Reward"},{"PowerplaySalary","Amount"}};
        string f;
        // The spend table subtracts and the sell table adds. A trade-in SellPrice is credited
        // back, so with credits 10000, ModuleBuy BuyPrice 3000 and SellPrice 500 the balance
        // becomes 7500. CarrierBankTransfer sets the balance directly. For SellOrganicData the
        // BioData value-plus-bonus sum replaces the TotalEarnings delta rather than adding to it.
        // The result is clamped at zero.
        if(c.credits!=null){double delta=0;bool changed=false;if(spend.TryGetValue(name,out f)&&e.ContainsKey(f)){delta-=DirectSyncWorker.Num(e[f]);changed=true;}if(sell.TryGetValue(name,out f)&&e.ContainsKey(f)){delta+=DirectSyncWorker.Num(e[f]);changed=true;}if((name=="ModuleBuy"||name=="ShipyardBuy")&&e.ContainsKey("SellPrice")){delta+=DirectSyncWorker.Num(e["SellPrice"]);changed=true;}if(name=="CarrierBankTransfer"&&e.ContainsKey("PlayerBalance")){c.credits=DirectSyncWorker.Num(e["PlayerBalance"]);changed=true;}if(name=="SellOrganicData"&&e.ContainsKey("BioData")){delta=Rows(e["BioData"]).Sum(delegate(Dictionary<string,object> r){return DirectSyncWorker.Num(V(r,"Value"))+DirectSyncWorker.Num(V(r,"Bonus"));});changed=true;}if(changed){c.credits=Math.Max(0,c.credits.Value+delta);add("setCommanderCredits",D("commanderCredits",c.credits.Value));}}
        // The transfer destination is the current station from the context.
        if(name=="ShipyardTransfer"){var d=Fields(e,"ShipType:shipType ShipID:shipGameID TransferTime:transferTime");d["starsystemName"]=c.system;d["stationName"]=c.station;if(c.marketId!=null)d["marketID"]=c.marketId;add("setCommanderShipTransfer",d);}
        if(name=="StoredModules"&&e.ContainsKey("Items"))add("setCommanderStorageModules",Rows(e["Items"]).Select(delegate(Dictionary<string,object> x){var d=Fields(x,"Name:itemName BuyPrice:itemValue Hot:isHot StarSystem:starsystemName MarketID:marketID");if(x.ContainsKey("EngineerModifications"))d["engineering"]=Fields(x,"EngineerModifications:blueprintName Level:blueprintLevel Quality:blueprintQuality ExperimentalEffect:experimentalEffect");return d;}).ToArray());
        // The origin is the commander's current system and station, taken from the context.
        if(name=="MissionAccepted"){var d=Fields(e,"Name:missionName MissionID:missionGameID Expiry:missionExpiry Influence:influenceGain Reputation:reputationGain Faction:minorfactionNameOrigin DestinationSystem:starsystemNameTarget DestinationStation:stationNameTarget TargetFaction:minorfactionNameTarget Commodity:commodityName Count:commodityCount Target:targetName TargetType:targetType KillCount:killCount PassengerType:passengerType PassengerCount:passengerCount PassengerVIPs:passengerIsVIP PassengerWanted:passengerIsWanted");d["starsystemNameOrigin"]=c.system;d["stationNameOrigin"]=c.station;add("addCommanderMission",d);}
        // Output is named setCommander plus the event name. Each awarded permit is sent both
        // inside the mission data and as its own addCommanderPermit event.
        if(new[]{"MissionCompleted","MissionFailed","MissionAbandoned"}.Contains(name)){var d=Fields(e,"MissionID:missionGameID Reward:rewardCredits Donation:donationCredits");foreach(var p in new[]{"CommodityReward","MaterialsReward"})if(e.ContainsKey(p))d[p=="CommodityReward"?"rewardCommodities":"rewardMaterials"]=Rows(e[p]).Select(delegate(Dictionary<string,object> x){return Fields(x,"Name:itemName Count:itemCount");}).ToArray();if(e.ContainsKey("PermitsAwarded")){var ps=DirectSyncWorker.Items(e["PermitsAwarded"]).Select(delegate(object x){return D("starsystemName",x);}).ToArray();d["rewardPermits"]=ps;foreach(var p in ps)add("addCommanderPermit",p);}add("setCommander"+name,d);}
        // Only factions with a MyReputation value are sent, divided by 100 into a fraction.
        if(name=="Location"||name=="FSDJump"||name=="CarrierJump")foreach(var p in Rows(V(e,"Factions")))if(p.ContainsKey("MyReputation"))add("setCommanderReputationMinorFaction",D("minorfactionName",V(p,"Name"),"minorfactionReputation",DirectSyncWorker.Num(p["MyReputation"])/100));
        // ToPower follows Power in the spec, so a defection reports the new power. Leaving sets
        // rank -1 and joining or defecting sets rank 0. Nothing is sent without a power name.
        if(name=="Powerplay"||name=="PowerplayRank"||name=="PowerplayJoin"||name=="PowerplayLeave"||name=="PowerplayDefect"){var d=Fields(e,"Power:powerName Rank:rankValue Merits:meritsValue ToPower:powerName");if(name=="PowerplayLeave")d["rankValue"]=-1;if(name=="PowerplayJoin"||name=="PowerplayDefect")d["rankValue"]=0;if(d.ContainsKey("powerName"))add("setCommanderRankPower",d);}
        if(name=="CommunityGoal")foreach(var x in Rows(V(e,"CurrentGoals")))add("setCommanderCommunityGoalProgress",Fields(x,"CGID:communitygoalGameID PlayerContribution:contribution PlayerPercentileBand:percentileBand Bonus:percentileBandReward PlayerInTopRank:isTopRank"));
        // A loadout is sent only when it lists modules; weapon mods become blueprint-name entries.
        if(name=="SuitLoadout"||name=="CreateSuitLoadout"||name=="SwitchSuitLoadout"){var d=Fields(e,"LoadoutID:loadoutGameID LoadoutName:loadoutName SuitID:suitGameID SuitName:suitType SuitMods:suitMods");if(e.ContainsKey("Modules")){d["suitLoadout"]=Rows(e["Modules"]).Select(delegate(Dictionary<string,object> x){var m=Fields(x,"SlotName:slotName ModuleName:itemName Class:itemClass SuitModuleID:itemGameID");if(x.ContainsKey("WeaponMods"))m["engineering"]=DirectSyncWorker.Items(x["WeaponMods"]).Select(delegate(object mod){return D("blueprintName",mod);}).ToArray();return m;}).ToArray();add("setCommanderSuitLoadout",d);}}
        if(name=="DeleteSuitLoadout")add("delCommanderSuitLoadout",Fields(e,"LoadoutID:loadoutGameID"));
        if(name=="RenameSuitLoadout")add("updateCommanderSuitLoadout",Fields(e,"LoadoutID:loadoutGameID LoadoutName:loadoutName"));
        // RemoveSuitLoadout blanks itemName so the slot is reported as empty, and the single
        // module is wrapped as a one-element loadout update.
        if(name=="EquipSuitLoadout"||name=="RemoveSuitLoadout"){var loadout=Fields(e,"LoadoutID:loadoutGameID");var module=Fields(e,"SlotName:slotName ModuleName:itemName Class:itemClass SuitModuleID:itemGameID");if(name=="RemoveSuitLoadout")module["itemName"]="";if(e.ContainsKey("WeaponMods"))module["engineering"]=DirectSyncWorker.Items(e["WeaponMods"]).Select(delegate(object x){return D("blueprintName",x);}).ToArray();loadout["suitLoadout"]=new[]{module};add("updateCommanderSuitLoadout",loadout);}
        // All four name fields map to opponentName, so the last one present wins. Interdiction
        // events without a name fall back to Power, then Faction. The output suffix comes from the
        // name: Died gives Death, PVPKill gives Kill, EscapeInterdiction gives InterdictionEscape,
        // and the two interdiction events keep their own names.
        if(new[]{"Died","PVPKill","Interdicted","Interdiction","EscapeInterdiction"}.Contains(name)){var d=Fields(e,"KillerName:opponentName Victim:opponentName Interdictor:opponentName Interdicted:opponentName IsPlayer:isPlayer Submitted:isSubmit Success:isSuccess");d["starsystemName"]=c.system;if(name=="Died"&&e.ContainsKey("Killers"))d["wingOpponentNames"]=Rows(e["Killers"]).Select(delegate(Dictionary<string,object> x){return V(x,"Name");}).ToArray();if(name=="PVPKill")d["isPlayer"]=true;if(!d.ContainsKey("opponentName")&&(name=="Interdicted"||name=="Interdiction"))d["opponentName"]=V(e,"Power")??V(e,"Faction");add("addCommanderCombat"+(name=="Died"?"Death":name=="PVPKill"?"Kill":name=="EscapeInterdiction"?"InterdictionEscape":name),d);}
    }
    /// <summary>
    /// Keeps material buckets and cargo in the context. A full snapshot event replaces them, and
    /// later events adjust counts.
    /// </summary>
    static void Inventory(Dictionary<string,object> e,DirectSyncWorker.Context c,Action<string,object> add)
    {
        string name=S(e,"event");var changed=new HashSet<string>();
        // A Materials snapshot replaces each listed bucket with case-insensitive names and counts
        // clamped at zero. Names must be unique within a bucket, since ToDictionary throws on a
        // repeat.
        if(name=="Materials")foreach(var type in new[]{"Raw","Manufactured","Encoded"})if(e.ContainsKey(type)){c.inventory[type]=Rows(e[type]).Where(delegate(Dictionary<string,object> x){return S(x,"Name")!="";}).ToDictionary(delegate(Dictionary<string,object> x){return S(x,"Name");},delegate(Dictionary<string,object> x){return Math.Max(0,DirectSyncWorker.Num(V(x,"Count")));},StringComparer.OrdinalIgnoreCase);changed.Add(type);}
        Action<string,string,double> adjust=delegate(string type,string item,double delta)
        {
            if(string.IsNullOrEmpty(type)||string.IsNullOrEmpty(item))return;
            // The category is matched case-insensitively against loaded buckets. A category with
            // no snapshot yet is ignored, so adjustments before the first Materials event are
            // lost.
            string key=c.inventory.Keys.FirstOrDefault(delegate(string k){return k.Equals(type,StringComparison.OrdinalIgnoreCase);});
            if(key==null)return;
            var bucket=c.inventory[key];double value;bucket.TryGetValue(item,out value);bucket[item]=Math.Max(0,value+delta);changed.Add(key);
        };
        // For events that give no category, the first bucket already holding the item is adjusted.
        // An item found in no bucket is dropped.
        Action<string,double> find=delegate(string item,double delta){foreach(var type in c.inventory.Keys.ToArray())if(c.inventory[type].ContainsKey(item)){adjust(type,item,delta);break;}};
        if(name=="MaterialCollected"||name=="MaterialDiscarded")adjust(S(e,"Category"),S(e,"Name"),DirectSyncWorker.Num(V(e,"Count"))*(name=="MaterialCollected"?1:-1));
        // Paid quantities are subtracted and Received quantities are added.
        if(name=="MaterialTrade")foreach(var p in new[]{"Paid","Received"}){var x=DirectSyncWorker.Obj(V(e,p));adjust(S(x,"Category"),S(x,"Material"),DirectSyncWorker.Num(V(x,"Quantity"))*(p=="Paid"?-1:1));}
        if(name=="EngineerCraft"||name=="Synthesis"||name=="TechnologyBroker"){foreach(var x in Rows(V(e,"Ingredients")).Concat(Rows(V(e,"Materials"))))find(S(x,"Name"),-DirectSyncWorker.Num(V(x,"Count")));}
        if(name=="EngineerContribution"&&S(e,"Type")=="Materials")find(S(e,"Material"),-DirectSyncWorker.Num(V(e,"Quantity")));
        if(name=="ScientificResearch")find(S(e,"Name"),-DirectSyncWorker.Num(V(e,"Count")));
        if(name=="MissionCompleted")foreach(var x in Rows(V(e,"MaterialsReward")))adjust(S(x,"Category"),S(x,"Name"),DirectSyncWorker.Num(V(x,"Count")));
        if(changed.Count>0){
            // Once all three buckets are known, the whole inventory is sent with zero counts left
            // out. Otherwise each item of each changed bucket is sent on its own, zeros included.
            if(new[]{"Raw","Manufactured","Encoded"}.All(c.inventory.ContainsKey))add("setCommanderInventoryMaterials",c.inventory.Where(delegate(KeyValuePair<string,Dictionary<string,double>> p){return new[]{"Raw","Manufactured","Encoded"}.Contains(p.Key);}).SelectMany(delegate(KeyValuePair<string,Dictionary<string,double>> p){return p.Value;}).Where(delegate(KeyValuePair<string,double> p){return p.Value>0;}).Select(delegate(KeyValuePair<string,double> p){return D("itemName",p.Key,"itemCount",p.Value);}).ToArray());
            else foreach(var type in changed)foreach(var x in c.inventory[type])add("setCommanderInventoryMaterialsItem",D("itemName",x.Key,"itemCount",x.Value));
        }
        bool cargoChanged=false;
        // Only ship cargo is tracked. Rows with the same name in any casing are grouped and their
        // counts summed, so the snapshot never throws on a repeat.
        if(name=="Cargo"&&e.ContainsKey("Inventory")&&S(e,"Vessel")=="Ship"){c.cargo=Rows(e["Inventory"]).GroupBy(delegate(Dictionary<string,object> x){return S(x,"Name");},StringComparer.OrdinalIgnoreCase).ToDictionary(delegate(IGrouping<string,Dictionary<string,object>> g){return g.Key;},delegate(IGrouping<string,Dictionary<string,object>> g){return g.Sum(delegate(Dictionary<string,object> x){return DirectSyncWorker.Num(V(x,"Count"));});},StringComparer.OrdinalIgnoreCase);cargoChanged=true;}
        if(c.cargo!=null)
        {
            // Items not yet present start from zero, and counts are clamped at zero, so selling
            // more than was recorded leaves zero.
            Action<string,double> cargo=delegate(string item,double delta){if(item=="")return;double value;c.cargo.TryGetValue(item,out value);c.cargo[item]=Math.Max(0,value+delta);cargoChanged=true;};
            // MarketBuy adds its Count, while CollectCargo and MiningRefined each add one unit.
            if(name=="MarketBuy"||name=="CollectCargo"||name=="MiningRefined")cargo(S(e,"Type"),name=="MarketBuy"?DirectSyncWorker.Num(V(e,"Count")):1);
            if(name=="MarketSell"||name=="EjectCargo")cargo(S(e,"Type"),-DirectSyncWorker.Num(V(e,"Count")));
            if(name=="MissionCompleted"){if(e.ContainsKey("Commodity")&&e.ContainsKey("Count"))cargo(S(e,"Commodity"),-DirectSyncWorker.Num(V(e,"Count")));foreach(var x in Rows(V(e,"CommodityReward")))cargo(S(x,"Name"),DirectSyncWorker.Num(V(x,"Count")));}
            // Only transfers to the carrier (subtract) or to the ship (add) change cargo; any
            // other direction is ignored.
            if(name=="CargoTransfer")foreach(var x in Rows(V(e,"Transfers")))if(S(x,"Direction")=="tocarrier"||S(x,"Direction")=="toship")cargo(S(x,"Type"),DirectSyncWorker.Num(V(x,"Count"))*(S(x,"Direction")=="tocarrier"?-1:1));
            if(name=="EngineerContribution"&&S(e,"Type")=="Commodity")cargo(S(e,"Commodity"),-DirectSyncWorker.Num(V(e,"Quantity")));
            // Sends the full cargo list with zero counts left out, so items used up disappear.
            if(cargoChanged)add("setCommanderInventoryCargo",c.cargo.Where(delegate(KeyValuePair<string,double> x){return x.Value>0;}).Select(delegate(KeyValuePair<string,double> x){return D("itemName",x.Key,"itemCount",x.Value);}).ToArray());
        }
        if(name=="ShipLocker"||name=="ShipLockerMaterials")
            foreach(var type in new[]{"Items","Components","Data","Consumables"})if(e.ContainsKey(type)){
                var values=Rows(e[type]).Select(delegate(Dictionary<string,object> x){return D("itemType",type,"itemName",V(x,"Name"),"itemCount",V(x,"Count"),"itemLocation","ShipLocker");}).ToArray();
                // An empty category resets that category in the ship locker; otherwise its whole
                // list replaces the stored one, and counts are not clamped.
                if(values.Length==0)add("resetCommanderInventory",new[]{D("itemType",type,"itemLocation","ShipLocker")});else add("setCommanderInventory",values);
            }
    }
}
