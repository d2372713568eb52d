/*
 * Runs batch operations on attendance records: updating listed records, expanding a per-day flag
 * string into daily records and inserting those not yet stored, and reporting which submitted
 * records are not yet stored. Each method reads the repository's queryable and maps between
 * entities and DTOs with ObjectMapper. Inserting and reporting use the same match: a record counts
 * as existing only when a stored row has equal UserId, IsjPrjId and PassDate.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace Sylavex.WaterSupervision.RealNameAttendances
{
    public partial class RealNameAttendanceAppService : CrudAppService<RealNameAttendance, RealNameAttendanceDto, Guid, GetInputDto, CreateUpdateRealNameAttendanceDto, CreateUpdateRealNameAttendanceDto>, IRealNameAttendanceAppService

    {
        /// <summary>
        /// When Props is given, only the named properties are copied; otherwise the whole DTO is
        /// mapped onto the entity. DTOs whose Id matches no stored entity are skipped, so the
        /// returned count can be smaller than the input.
        /// </summary>
        public async Task<PagedResultDto<RealNameAttendanceDto>> GetUpdateListAsync(PutListDto input)
        {
            var props = input.Props;
            var dtos = input.Dtos;
            var data = new List<RealNameAttendance>();
            var query = await _repository.GetQueryableAsync();
            // 批量更新时逐个更新
            if (props!=null)
            {
                var entityType = typeof(RealNameAttendance);
                var dtoType = typeof(RealNameAttendanceDto);
                foreach (var item in dtos)
                {
                    // Each DTO runs its own lookup by Id against the queryable.
                    var entity = query.FirstOrDefault(x => x.Id == item.Id);
                    if (entity != null)
                    {
                        data.Add(entity);
                        foreach (var prop in props)
                        {
                            // A property is copied only when both the entity and the DTO have a
                            // public property with that name; other names are ignored. SetValue
                            // throws if the DTO value's type does not fit the entity property.
                            var propToCopy = entityType.GetProperty(prop);
                            var dtoProp = dtoType.GetProperty(prop);
                            if (propToCopy != null && dtoProp != null)
                            {
                                var value = dtoProp.GetValue(item);
                                propToCopy.SetValue(entity, value);
                            }
                        }
                    }
                }


            }
            else
            {
                foreach (var item in dtos)
                {
                    var e = query.FirstOrDefault(x => x.Id == item.Id);

                    if (e != null)
                    {
                        ObjectMapper.Map(item, e);
                        data.Add(e);
                    }

                }


            }



            // Only the entities found above are updated, and the result maps those same entities
            // back to DTOs.
            await _repository.UpdateManyAsync(data);


            return new PagedResultDto<RealNameAttendanceDto>(data.Count(), ObjectMapper.Map<List<RealNameAttendance>, List<RealNameAttendanceDto>>(data));
        }
        /// <summary>
        /// Expands each input into one record per flagged day, then inserts only the records with
        /// no stored match.
        /// </summary>
        public async Task<bool> AddByDtosAsync(List<CreateUpdateRealNameAttendanceDto> input)
        {

            var list_dto = new List<CreateUpdateRealNameAttendanceDto>();
            // 循环input， 按Remarks的内容转换为多条数据
            foreach (var item in input)
            {
                // Character n of Remarks stands for day n of the PassDate month. A null Remarks
                // throws here.
                char[] chars = item.Remarks.ToCharArray();
                var i = 0;

                foreach (char c in chars)
                {
                    i++;
                    // With Remarks "0110" and PassDate in February 2023, records are created for
                    // February 2 and 3. Characters past the month's last day are ignored.
                    if (c.ToString().Equals("1") && i <= DateTime.DaysInMonth(item.PassDate.Year, item.PassDate.Month))
                    {
                        // The JSON round trip gives each day its own copy of the input, so setting
                        // PassDate and clearing Remarks does not change the original.
                        var dto = System.Text.Json.JsonSerializer.Deserialize<CreateUpdateRealNameAttendanceDto>(System.Text.Json.JsonSerializer.Serialize(item));
                        dto.PassDate = new DateTime(item.PassDate.Year, item.PassDate.Month, i);
                        dto.Remarks = null;
                        list_dto.Add(dto);
                    }
                }


            }

            var data = ObjectMapper.Map<List<CreateUpdateRealNameAttendanceDto>, List<RealNameAttendance>>(list_dto);
            var query = await _repository.GetQueryableAsync();

            var list = new List<RealNameAttendance>();
            foreach (var item in data)
            {
                // Records are checked only against stored rows, not against other records in the
                // same batch.
                var es = query.Where(x => x.UserId == item.UserId && x.IsjPrjId == item.IsjPrjId && x.PassDate == item.PassDate);
                if (es.Count() > 0)
                {
                    list.Add(item);
                }


            }

            // Matches are removed after the scan, so the list is not changed while it is being
            // enumerated.
            foreach (var item in list)
            {
                data.Remove(item);
            }


            await _repository.InsertManyAsync(data);




            // Returns true whenever no exception is thrown, even if nothing was inserted.
            return true;
        }
        /// <summary>
        /// Uses the same match as AddByDtosAsync but only returns the records that have no stored
        /// match. Nothing is written.
        /// </summary>
        public async Task<PagedResultDto<RealNameAttendanceDto>> GetNotExistListAsync(List<CreateUpdateRealNameAttendanceDto> input)
        {
            var data = ObjectMapper.Map<List<CreateUpdateRealNameAttendanceDto>, List<RealNameAttendance>>(input);
            // The whole table is loaded into memory, and every match runs against that list.
            var all = (await _repository.GetQueryableAsync()).ToList();

            var list = new List<RealNameAttendance>();
            foreach (var item in data)
            {
                var es = all.Where(x => x.UserId == item.UserId && x.IsjPrjId == item.IsjPrjId && x.PassDate == item.PassDate);
                if (es.Count() > 0)
                {
                    list.Add(item);
                }
            }

            foreach (var item in list)
            {
                data.Remove(item);
            }

            var dtos = ObjectMapper.Map<List<RealNameAttendance>, List<RealNameAttendanceDto>>(data);

            return new PagedResultDto<RealNameAttendanceDto>(dtos.Count(), dtos);
        }


    }
}
