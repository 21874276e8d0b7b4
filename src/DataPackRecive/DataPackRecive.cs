/*
 * Plain receive-side data shapes filled from the server's JSON replies; the message handlers turn
 * reply text into them with Json.NET and pass the results to event subscribers. Json.NET fills
 * public fields and properties alike by matching names, falling back to a case-insensitive match,
 * so member names must stay equal to the reply's keys. Keys with no matching member are dropped,
 * and members with no key keep their defaults: null for strings, lists, objects and nullable
 * values, zero or false otherwise. Most values stay strings, so any numeric or date meaning is
 * parsed later by whoever reads them.
 */
using System;
using System.Collections.Generic;

namespace Socket.DataPackRecive
{
    // 垫子类
    //  命名空间接受参数类  
    //  自动序列化模块                                                                 


    /// <summary>
    /// 联系客服的QQ 和 QQ群号
    /// </summary>
    public class CustomerServiceQQ
    {
        public string title;
        public string qq;
        public string kfwx;
        public string Qgroup;
        public string url;

    }

    public class FoundQunList
    {
        public string id { get; set; }
        public string bigtitle { get; set; }
        public string smalltitle { get; set; }
        public int bigtitleInt { get; set; }
        public int smalltitleInt { get; set; }
    }


    /// <summary>
    /// Groups historyPlay entries under one lid string; the list stays null when the reply carries
    /// no historyPlay key.
    /// </summary>
    public   class historyPlays
    {
        public string lid;
        public List<historyPlay> historyPlay;
    }
    public   class historyPlay
    {
        public string num { get; set; }
        public string number { get; set; }
    }

    /// <summary>
    /// Parsed from the HomePageXW reply and handed unchanged to eventRecieveHomePageData; Notice is
    /// a public field and the other three are properties, which Json.NET fills the same way.
    /// </summary>
    public  class HomePageData
    {
        public List<Notice> Notice;
        public string Disclaimer { get; set; }
        public string PromotionNotes { get; set; }
        public string qunNotice { get; set; }
    }
    public  class Notice
    {
        /// <summary>
        /// Typed as object, so Json.NET fills User and notice with a JToken for nested objects or
        /// arrays, or with a plain value such as a string or long for primitives; readers must
        /// check the runtime type before using them.
        /// </summary>
        public object User { get; set; }
        public string NoticeName { get; set; }
        public object notice { get; set; }
        public string CreateTime { get; set; }
    }


    /// <summary>
    /// Filled from the same login reply text that the login shape also reads; CaldeToMsgHandler
    /// copies only powerList, power, token and qun out of it.
    /// </summary>
    public   class Login301
    {
        public string code;
        public string over_time;
        public string now_time;
        public string token;
        public List<Power> powerList;
        /// <summary>
        /// Nullable, so an absent or null power key stays null instead of turning into zero.
        /// </summary>
        public int? power;
        /// <summary>
        /// A reply without a qun key leaves false here, which the handler turns into NoQun being
        /// true.
        /// </summary>
        public bool qun;
    }

    /// <summary>
    /// One name and value pair of the login reply's powerList.
    /// </summary>
    public class Power
    {
        public string name;
        public int val;
    }

    /// <summary>
    /// Nests one PlannerAndPlan record under a lotteryId string.
    /// </summary>
    public  class lotteryAndPlannerData
    {
        public string lotteryId;
        public PlannerAndPlan lotteryData;
    }

    public   class PlannerAndPlan
    {
        public List<string> planer;
        public List<Plan> planname;
    }

    public   class Plan
    {
        public string title;
        public List<string> content;
    }

    public   class LotteryId
    {
        public string Lottery_id;
        public string Lottery_name;
    }


    /// <summary>
    /// Internal shape of the membertime reply; Json.NET converts the date texts to DateTime itself,
    /// so a missing over_time leaves DateTime.MinValue and an unreadable one throws during parsing.
    /// A class with the same name exists in DataPackSend for the request side.
    /// </summary>
    class Membertime
    {
        public DateTime over_time;
        public DateTime now_time;
        public int score;
    }


    public  class nextPlan
    {
        public string num;
        public string number;
        public DateTime next_time;

        public DateTime date_time;
    }

    public  class Omission
    {
        public string planName { get; set; }
        public string updateTime { get; set; }
        public string cycle { get; set; }
        public string winProbability { get; set; }
        public string win { get; set; }
        public string maxWin { get; set; }
        public string fail { get; set; }
        public string maxFail { get; set; }
    }

    public  class PlanResult
    {
        public string plan;
        public string cycle { get; set; }
        public string winningRate { get; set; }
        public string win { get; set; }
        public string maxWin { get; set; }
        public string fail { get; set; }
        public string maxFail { get; set; }
        public string planname { get; set; }

    }

    public  class PlanResultData
    {
        public string lid;
        public string planer;
        public List<PlanResult> planDatas;
        public string phasecount;
    }

    public   class PlanResultDataQun
    {
        public string num;
        public string number;
        public string lid;
        public string planer;
        public List<PlanResult> planDatas;

        public string phasecount;
    }


    /// <summary>
    /// Unlike PlanResult, cycle and the win and fail counts are ints here, so the reply must carry
    /// numbers or numeric strings that Json.NET can convert, or parsing throws.
    /// </summary>
    public  class PlanResultAllDay
    {
        public string planname { get; set; }         
        public string plan { get; set; }             
        public int cycle { get; set; }     
        public string WinningRate { get; set; }      
        public int Win { get; set; }                 
        public int MaxWin { get; set; }             
        public int Fail { get; set; }               
        public int MaxFail { get; set; }             
    }


    public  class PlanResualtAllDayData
    {
        public int lid { get; set; }
        public int softId { get; set; }
        public string planer { get; set; }
        public List<PlanResultAllDay> planDatas { get; set; }
        public string plandate { get; set; }    
        public string phasecount { get; set; }
    }

    class PlanUpdatePush
    {
        public string lid;
        public string plandate;
    }

    /// <summary>
    /// Element type of the Popularity reply list raised through eventReceivePopularityData.
    /// </summary>
    public  class popularity
    {
        public int LotteryId { get; set; }           
        public string Planner { get; set; }           
        public string Planname { get; set; }          
        public int PhaseCount { get; set; }           
        public int Popularity { get; set; }          
    }


    /// <summary>
    /// Carries one Admin, its list of UserItem records and one Statistics record from a single
    /// reply.
    /// </summary>
    public   class PostAdminQun
    {
        public Admin admin { get; set; }
        public List<UserItem> user { get; set; }
        public Statistics statistics { get; set; }
    }

    public  class Admin
    {
        public string id { get; set; }
        public string username { get; set; }
        public string over_time { get; set; }
        public string on_line_time { get; set; }
        public string sub_login_time { get; set; }
    }

    public  class UserItem
    {
        public string id { get; set; }             
        public string username { get; set; }          
        public string power { get; set; }             
        public string sub_expire_time { get; set; }         
        public string on_line_time { get; set; }    
        public string sub_login_time { get; set; }  
    }
    public   class Statistics
    {
        public string id { get; set; }              
        public string uid { get; set; }             
        public string qun_quota { get; set; }        
        public string qun_quota_num { get; set; }    
        public string qun_adim { get; set; }         
        public string qun_adim_num { get; set; }     
        public string qun_batch { get; set; }        
        public string qun_batch_num { get; set; }    
        public string qun_notice { get; set; }       
    }


    /// <summary>
    /// Parsed from the returnIntegral reply; PlayLock is the only bool member, and a missing key
    /// leaves it false.
    /// </summary>
    public  class ReturnIntegral
    {
        public string score { get; set; }          
        public string account { get; set; }        
        public string over_time { get; set; }

        public string PayAli { get; set; }

        public string payAliUrl { get; set; }

        public string PayWechat { get; set; }

        public string payWechatUrl { get; set; }
        public string RealName { get; set; }
        public bool PlayLock { get; set; }


    }


    public  class selectScoreEx
    {
        public int id;
        public string bigtitle;
        public string smalltitle;
    }



    public  class Softad
    {
        public string imgpath;
        public string img_wz;
        public string url;
    }

    public  class SubordinateUser
    {
        public string Username { get; set; }
        public string Create_time { get; set; }
    }

    public  class ReturnRecord
    {
        public string UserName { get; set; }         
        public string SubordinateUserName { get; set; }  
        public string Amount { get; set; }                
        public string ChangeMsg { get; set; }            
        public string CreatTime { get; set; }            
    }


    public  class VersionNew
    {
        public double ver;
        public string url;
        public string update_exp;
    }


    public  class withdraw
    {
        public string OrderNo { get; set; }
        public string Amount { get; set; }
        public string OrderState { get; set; }
        public string OrderType { get; set; }
        public string CreateTime { get; set; }
    }


    public   class WithdrawalInfors
    {
        public string OrderNo { get; set; }
        public string Amount { get; set; }
        public string OrderState { get; set; }
        public string OrderType { get; set; }
        public string CreateTime { get; set; }
        public string runChange { get; set; }
    }


    /// <summary>
    /// Shape of the login reply read by UserBaseMsgHandler; over_time and now_time stay strings and
    /// are converted there with DateTime.Parse, which throws on null or unreadable text.
    /// </summary>
    public  class login
    {
        public string username;
        public string code;
        public string over_time;
        public string now_time;

        /// <summary>
        /// Compared with the empty string after login to decide whether the MQTT connection is
        /// opened.
        /// </summary>
        public string AliToken;
    }

    public  class UseTimeEnd
    {
        public DateTime over_time;
        public DateTime now_time;
    }


    /// <summary>
    /// Parsed from the ad reply and passed whole to eventAdvertisement; ServerConfigs holds key and
    /// value pairs as ServerConfig entries, and qq2 is a list beside the single qq string.
    /// </summary>
    public  class StartAdvertising
    {
        public string imgpath;
        public string url;
        public string qq;
        public List<string> qq2;
        public string IndexUrl;
        public List<ServerConfig> ServerConfigs;
    }


    public class ServerConfig
    {
        public string key;
        public string value;
    }



    /// <summary>
    /// Element type of the buyRechangeCode reply list.
    /// </summary>
    public  class RechargeLinkList
    {
        public string url;
        public string title;
    }


}
