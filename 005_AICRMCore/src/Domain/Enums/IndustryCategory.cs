/*
 * Broad industry groups for industry tags. The Description texts are the labels shown on screen and
 * the words the card-scan prompt asks the model to answer with; IndustryCategoryHelper maps
 * between the two.
 */
using System.ComponentModel;

namespace AI_CRM.Core.Domain.Enums;

/// <summary>業種の大分類。</summary>
public enum IndustryCategory
{
    [Description("未分類")] Unknown = 0,
    [Description("IT・通信")] ItTelecom,
    [Description("製造")] Manufacturing,
    [Description("建設・不動産")] ConstructionRealEstate,
    [Description("医療・ヘルスケア")] MedicalHealthcare,
    [Description("金融・保険")] FinanceInsurance,
    [Description("小売・流通")] RetailDistribution,
    [Description("飲食")] FoodService,
    [Description("美容・サービス")] BeautyService,
    [Description("教育")] Education,
    [Description("士業")] ProfessionalServices,
    [Description("コンサルティング")] Consulting,
    [Description("広告・メディア")] AdvertisingMedia,
    [Description("運輸・物流")] TransportLogistics,
    [Description("農林水産")] AgricultureForestryFisheries,
    [Description("エネルギー")] Energy,
    [Description("公務・団体")] PublicOrganization,
    [Description("旅行・ホスピタリティ")] TravelHospitality,
    [Description("その他")] Other,
}
