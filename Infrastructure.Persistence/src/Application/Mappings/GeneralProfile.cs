/*
 * Registers the AutoMapper maps from incoming DTOs and requests to stored entities. Members that
 * are not listed are matched by name.
 */
using Application.Dtos;
using Application.Models.Collections;
using AutoMapper;
using Domain.Entities;

namespace Application.Mappings
{
    public class GeneralProfile : Profile
    {
        public GeneralProfile()
        {
            CreateMap<RoadTaxesDto, RoadTaxesRecord>()
                .ForMember(d => d.Address, o => o.MapFrom(s => s.PayerAddress));
            CreateMap<RoadTaxesTransactionDetailsDto, RoadTaxesTransactionDetails>();
            // ProviderCode is renamed. A null AmountPaid becomes 0, and a null PaymentDate becomes
            // the local time at mapping, so a dateless request mapped at 10:05 is dated 10:05.
            CreateMap<CollectionReportsRequest, CollectionReportsDto>()
                .ForMember(d => d.ColProviderCode, o => o.MapFrom(s => s.ProviderCode))
                .ForMember(d => d.Amount, o => o.MapFrom(s => s.AmountPaid ?? 0))
                .ForMember(d => d.PaymentDate, o => o.MapFrom(s => s.PaymentDate ?? DateTime.Now));
            CreateMap<CollectionReportsDto, CollectionReport>();
            CreateMap<CollectionRestrictionValidationLogDto, CollectionRestrictionValidationLog>();
        }
    }
}
