// Makes the check box checkBoxId tick or clear every other check box inside the element webPartId
function ListItemSelection_Init(checkBoxId, webPartId) {
    $('#' + checkBoxId).change(function () {
        $('#' + webPartId + ' input:checkbox').not(this).prop('checked', this.checked);
    });
}
